/*
 * SQLite grammar of the SQL parser part: SELECT (joins, subqueries, compound selects, CTEs),
 * INSERT, UPDATE, DELETE, CREATE TABLE/VIEW/TRIGGER. Rule names follow the context class names
 * that SQLiteContextVisitor and the SQLite extractors match by name.
 */
grammar SQLite;

options { caseInsensitive = true; }

parse
    : sql_stmt_list? EOF
    ;

sql_stmt_list
    : ';'* sql_stmt (';'+ sql_stmt)* ';'*
    ;

sql_stmt
    : (EXPLAIN (QUERY PLAN)?)?
      ( factored_select_stmt
      | insert_stmt
      | update_stmt
      | delete_stmt
      | create_table_stmt
      | create_view_stmt
      | create_trigger_stmt
      | drop_stmt
      )
    ;

// A statement on its own; select_stmt is the same query nested in another (subquery, CTE body,
// INSERT ... SELECT), so the visitor can count nesting by Select_stmt.
factored_select_stmt
    : common_table_stmt? select_core (compound_operator select_core)* order_by_stmt? limit_stmt?
    ;

select_stmt
    : common_table_stmt? select_core (compound_operator select_core)* order_by_stmt? limit_stmt?
    ;

common_table_stmt
    : WITH RECURSIVE? common_table_expression (',' common_table_expression)*
    ;

common_table_expression
    : cte_table_name AS (NOT? MATERIALIZED)? '(' select_stmt ')'
    ;

cte_table_name
    : table_name ('(' column_name (',' column_name)* ')')?
    ;

compound_operator
    : UNION ALL?
    | INTERSECT
    | EXCEPT
    ;

select_core
    : SELECT (DISTINCT | ALL)? result_column (',' result_column)*
      (FROM (join_clause | table_or_subquery (',' table_or_subquery)*))?
      (WHERE expr)?
      (GROUP BY expr (',' expr)* (HAVING expr)?)?
    | VALUES '(' expr (',' expr)* ')' (',' '(' expr (',' expr)* ')')*
    ;

result_column
    : '*'
    | table_name '.' '*'
    | expr (AS? column_alias)?
    ;

join_clause
    : table_or_subquery (join_operator table_or_subquery join_constraint?)*
    ;

join_operator
    : ','
    | NATURAL? (LEFT OUTER? | INNER | CROSS)? JOIN
    ;

join_constraint
    : ON expr
    | USING '(' column_name (',' column_name)* ')'
    ;

table_or_subquery
    : (schema_name '.')? table_name (AS? table_alias)? (INDEXED BY any_name | NOT INDEXED)?
    | (schema_name '.')? any_name '(' expr (',' expr)* ')' (AS? table_alias)?
    | '(' select_stmt ')' (AS? table_alias)?
    | '(' join_clause ')'
    ;

order_by_stmt
    : ORDER BY ordering_term (',' ordering_term)*
    ;

ordering_term
    : expr (ASC | DESC)? (NULLS (FIRST | LAST))?
    ;

limit_stmt
    : LIMIT expr ((OFFSET | ',') expr)?
    ;

insert_stmt
    : common_table_stmt? (INSERT (OR (REPLACE | ROLLBACK | ABORT | FAIL | IGNORE))? | REPLACE) INTO
      (schema_name '.')? table_name (AS table_alias)? ('(' column_name (',' column_name)* ')')?
      ( VALUES '(' expr (',' expr)* ')' (',' '(' expr (',' expr)* ')')*
      | select_stmt
      | DEFAULT VALUES
      )
      returning_clause?
    ;

update_stmt
    : common_table_stmt? UPDATE (OR (REPLACE | ROLLBACK | ABORT | FAIL | IGNORE))? qualified_table_name
      SET column_name '=' expr (',' column_name '=' expr)*
      (FROM (join_clause | table_or_subquery (',' table_or_subquery)*))?
      (WHERE expr)?
      returning_clause?
    ;

delete_stmt
    : common_table_stmt? DELETE FROM qualified_table_name (WHERE expr)? returning_clause?
    ;

returning_clause
    : RETURNING result_column (',' result_column)*
    ;

qualified_table_name
    : (schema_name '.')? table_name (AS table_alias)? (INDEXED BY any_name | NOT INDEXED)?
    ;

create_table_stmt
    : CREATE (TEMP | TEMPORARY)? TABLE (IF NOT EXISTS)? (schema_name '.')? table_name
      ( '(' column_def (',' column_def)* (',' table_constraint)* ')' (WITHOUT any_name)?
      | AS select_stmt
      )
    ;

column_def
    : column_name type_name? column_constraint*
    ;

type_name
    : any_name+ ('(' signed_number (',' signed_number)? ')')?
    ;

signed_number
    : ('+' | '-')? NUMERIC_LITERAL
    ;

column_constraint
    : PRIMARY KEY (ASC | DESC)? AUTOINCREMENT?
    | NOT? NULL
    | UNIQUE
    | DEFAULT (signed_number | literal_value | '(' expr ')')
    | REFERENCES table_name ('(' column_name (',' column_name)* ')')?
    | CHECK '(' expr ')'
    | COLLATE any_name
    ;

table_constraint
    : (PRIMARY KEY | UNIQUE) '(' column_name (',' column_name)* ')'
    | FOREIGN KEY '(' column_name (',' column_name)* ')' REFERENCES table_name ('(' column_name (',' column_name)* ')')?
    | CHECK '(' expr ')'
    ;

create_view_stmt
    : CREATE (TEMP | TEMPORARY)? VIEW (IF NOT EXISTS)? (schema_name '.')? any_name AS select_stmt
    ;

create_trigger_stmt
    : CREATE (TEMP | TEMPORARY)? TRIGGER (IF NOT EXISTS)? (schema_name '.')? any_name
      (BEFORE | AFTER | INSTEAD OF)? (DELETE | INSERT | UPDATE (OF column_name (',' column_name)*)?)
      ON table_name (FOR EACH ROW)? (WHEN expr)?
      BEGIN ((update_stmt | insert_stmt | delete_stmt | select_stmt) ';')+ END
    ;

drop_stmt
    : DROP (TABLE | VIEW | INDEX | TRIGGER) (IF EXISTS)? (schema_name '.')? any_name
    ;

expr
    : literal_value
    | BIND_PARAMETER
    | ((schema_name '.')? table_name '.')? column_name
    | ('-' | '+' | '~' | NOT) expr
    | expr '||' expr
    | expr ('*' | '/' | '%') expr
    | expr ('+' | '-') expr
    | expr ('<<' | '>>' | '&' | '|') expr
    | expr ('<' | '<=' | '>' | '>=') expr
    | expr ('=' | '==' | '!=' | '<>' | IS NOT? | NOT? IN | NOT? LIKE | NOT? GLOB | NOT? REGEXP | NOT? MATCH) expr
    | expr NOT? IN '(' (select_stmt | expr (',' expr)*)? ')'
    | expr NOT? BETWEEN expr AND expr
    | expr (ISNULL | NOTNULL | NOT NULL)
    | expr AND expr
    | expr OR expr
    | function_name '(' ((DISTINCT? expr (',' expr)*) | '*')? ')' over_clause?
    | '(' expr (',' expr)* ')'
    | CAST '(' expr AS type_name ')'
    | (NOT? EXISTS)? '(' select_stmt ')'
    | CASE expr? (WHEN expr THEN expr)+ (ELSE expr)? END
    | expr COLLATE any_name
    ;

over_clause
    : OVER '(' (PARTITION BY expr (',' expr)*)? (ORDER BY ordering_term (',' ordering_term)*)? ')'
    ;

literal_value
    : NUMERIC_LITERAL
    | STRING_LITERAL
    | BLOB_LITERAL
    | NULL
    | TRUE
    | FALSE
    | CURRENT_TIME
    | CURRENT_DATE
    | CURRENT_TIMESTAMP
    ;

function_name: any_name;
schema_name: any_name;
table_name: any_name;
column_name: any_name;
column_alias: any_name | STRING_LITERAL;
table_alias: any_name;

any_name
    : IDENTIFIER
    | keyword
    ;

// Words the lexer knows that SQLite still accepts as names.
keyword
    : ABORT | AFTER | AUTOINCREMENT | BEFORE | EACH | FAIL | FIRST | GLOB | IGNORE | INDEXED | KEY | LAST
    | MATCH | MATERIALIZED | NULLS | OF | PLAN | QUERY | RECURSIVE | REGEXP | REPLACE | ROLLBACK | ROW
    | TEMP | TEMPORARY | VIEW | WITHOUT | RETURNING | OVER | PARTITION
    ;

ABORT: 'ABORT';
AFTER: 'AFTER';
ALL: 'ALL';
AND: 'AND';
AS: 'AS';
ASC: 'ASC';
AUTOINCREMENT: 'AUTOINCREMENT';
BEFORE: 'BEFORE';
BEGIN: 'BEGIN';
BETWEEN: 'BETWEEN';
BY: 'BY';
CASE: 'CASE';
CAST: 'CAST';
CHECK: 'CHECK';
COLLATE: 'COLLATE';
CREATE: 'CREATE';
CROSS: 'CROSS';
CURRENT_DATE: 'CURRENT_DATE';
CURRENT_TIME: 'CURRENT_TIME';
CURRENT_TIMESTAMP: 'CURRENT_TIMESTAMP';
DEFAULT: 'DEFAULT';
DELETE: 'DELETE';
DESC: 'DESC';
DISTINCT: 'DISTINCT';
DROP: 'DROP';
EACH: 'EACH';
ELSE: 'ELSE';
END: 'END';
EXCEPT: 'EXCEPT';
EXISTS: 'EXISTS';
EXPLAIN: 'EXPLAIN';
FAIL: 'FAIL';
FALSE: 'FALSE';
FIRST: 'FIRST';
FOR: 'FOR';
FOREIGN: 'FOREIGN';
FROM: 'FROM';
GLOB: 'GLOB';
GROUP: 'GROUP';
HAVING: 'HAVING';
IF: 'IF';
IGNORE: 'IGNORE';
IN: 'IN';
INDEX: 'INDEX';
INDEXED: 'INDEXED';
INNER: 'INNER';
INSERT: 'INSERT';
INSTEAD: 'INSTEAD';
INTERSECT: 'INTERSECT';
INTO: 'INTO';
IS: 'IS';
ISNULL: 'ISNULL';
JOIN: 'JOIN';
KEY: 'KEY';
LAST: 'LAST';
LEFT: 'LEFT';
LIKE: 'LIKE';
LIMIT: 'LIMIT';
MATCH: 'MATCH';
MATERIALIZED: 'MATERIALIZED';
NATURAL: 'NATURAL';
NOT: 'NOT';
NOTNULL: 'NOTNULL';
NULL: 'NULL';
NULLS: 'NULLS';
OF: 'OF';
OFFSET: 'OFFSET';
ON: 'ON';
OR: 'OR';
ORDER: 'ORDER';
OUTER: 'OUTER';
OVER: 'OVER';
PARTITION: 'PARTITION';
PLAN: 'PLAN';
PRIMARY: 'PRIMARY';
QUERY: 'QUERY';
RECURSIVE: 'RECURSIVE';
REFERENCES: 'REFERENCES';
REGEXP: 'REGEXP';
REPLACE: 'REPLACE';
RETURNING: 'RETURNING';
ROLLBACK: 'ROLLBACK';
ROW: 'ROW';
SELECT: 'SELECT';
SET: 'SET';
TABLE: 'TABLE';
TEMP: 'TEMP';
TEMPORARY: 'TEMPORARY';
THEN: 'THEN';
TRIGGER: 'TRIGGER';
TRUE: 'TRUE';
UNION: 'UNION';
UNIQUE: 'UNIQUE';
UPDATE: 'UPDATE';
USING: 'USING';
VALUES: 'VALUES';
VIEW: 'VIEW';
WHEN: 'WHEN';
WHERE: 'WHERE';
WITH: 'WITH';
WITHOUT: 'WITHOUT';

IDENTIFIER
    : '"' (~'"' | '""')* '"'
    | '`' (~'`' | '``')* '`'
    | '[' ~']'* ']'
    | [A-Z_] [A-Z_0-9$]*
    ;

NUMERIC_LITERAL: ([0-9]+ ('.' [0-9]*)? | '.' [0-9]+) ('E' [-+]? [0-9]+)? | '0X' [0-9A-F]+;
BIND_PARAMETER: '?' [0-9]* | [:@$] [A-Z_0-9]+;
STRING_LITERAL: '\'' (~'\'' | '\'\'')* '\'';
BLOB_LITERAL: 'X' STRING_LITERAL;

SINGLE_LINE_COMMENT: '--' ~[\r\n]* -> channel(HIDDEN);
MULTILINE_COMMENT: '/*' .*? ('*/' | EOF) -> channel(HIDDEN);
SPACES: [ \u000B\t\r\n] -> channel(HIDDEN);

SCOL: ';';
DOT: '.';
OPEN_PAR: '(';
CLOSE_PAR: ')';
COMMA: ',';
ASSIGN: '=';
STAR: '*';
PLUS: '+';
MINUS: '-';
TILDE: '~';
PIPE2: '||';
DIV: '/';
MOD: '%';
LT2: '<<';
GT2: '>>';
AMP: '&';
PIPE: '|';
LT: '<';
LT_EQ: '<=';
GT: '>';
GT_EQ: '>=';
EQ: '==';
NOT_EQ1: '!=';
NOT_EQ2: '<>';
UNEXPECTED_CHAR: .;
