/*
 * PostgreSQL grammar of the SQL parser part: SELECT (joins, subqueries, set operations, CTEs),
 * INSERT, UPDATE, DELETE with RETURNING, CREATE TABLE/VIEW. Rule names follow the context class
 * names that PostgreSQLTableReferenceExtractor and the PostgreSQL context visitor match by name.
 */
grammar PostgreSQL;

options { caseInsensitive = true; }

root
    : stmtmulti EOF
    ;

stmtmulti
    : stmt? (';' stmt?)*
    ;

stmt
    : selectstmt
    | insertstmt
    | updatestmt
    | deletestmt
    | createstmt
    | viewstmt
    ;

selectstmt
    : select_no_parens
    | select_with_parens
    ;

select_with_parens
    : '(' select_no_parens ')'
    | '(' select_with_parens ')'
    ;

select_no_parens
    : with_clause? select_clause sort_clause? select_limit?
    ;

with_clause
    : WITH RECURSIVE? common_table_expr (',' common_table_expr)*
    ;

common_table_expr
    : name name_list_? AS (NOT? MATERIALIZED)? '(' preparablestmt ')'
    ;

preparablestmt
    : selectstmt
    | insertstmt
    | updatestmt
    | deletestmt
    ;

name_list_
    : '(' name (',' name)* ')'
    ;

select_clause
    : simple_select ((UNION | EXCEPT | INTERSECT) (ALL | DISTINCT)? simple_select)*
    ;

simple_select
    : SELECT (ALL | DISTINCT (ON '(' expr_list ')')?)? target_list? into_clause? from_clause? where_clause? group_clause? having_clause?
    | values_clause
    | select_with_parens
    ;

into_clause
    : INTO qualified_name
    ;

values_clause
    : VALUES '(' expr_list ')' (',' '(' expr_list ')')*
    ;

target_list
    : target_el (',' target_el)*
    ;

target_el
    : a_expr AS collabel
    | a_expr colid
    | a_expr
    | '*'
    ;

from_clause
    : FROM from_list
    ;

from_list
    : table_ref (',' table_ref)*
    ;

table_ref
    : ( relation_expr alias_clause?
      | func_table func_alias_clause?
      | LATERAL? select_with_parens alias_clause?
      | '(' table_ref ')' alias_clause?
      )
      ( CROSS JOIN table_ref
      | NATURAL join_type? JOIN table_ref
      | join_type? JOIN table_ref join_qual
      )*
    ;

join_type
    : (FULL | LEFT | RIGHT) OUTER?
    | INNER
    ;

join_qual
    : USING '(' name (',' name)* ')'
    | ON a_expr
    ;

alias_clause
    : AS? colid ('(' name (',' name)* ')')?
    ;

func_alias_clause
    : alias_clause
    ;

func_table
    : LATERAL? func_application (WITH ORDINALITY)?
    ;

relation_expr
    : qualified_name '*'?
    | ONLY qualified_name
    | ONLY '(' qualified_name ')'
    ;

relation_expr_opt_alias
    : relation_expr (AS? colid)?
    ;

qualified_name
    : colid indirection?
    ;

indirection
    : indirection_el+
    ;

indirection_el
    : '.' (attr_name | '*')
    | '[' a_expr (':' a_expr)? ']'
    ;

attr_name
    : collabel
    ;

where_clause
    : WHERE a_expr
    ;

group_clause
    : GROUP BY expr_list
    ;

having_clause
    : HAVING a_expr
    ;

sort_clause
    : ORDER BY sortby (',' sortby)*
    ;

sortby
    : a_expr (ASC | DESC)? (NULLS (FIRST | LAST))?
    ;

select_limit
    : LIMIT (a_expr | ALL) (OFFSET a_expr)?
    | OFFSET a_expr (LIMIT (a_expr | ALL))?
    ;

insertstmt
    : with_clause? INSERT INTO insert_target ('(' insert_column_list ')')?
      (selectstmt | DEFAULT VALUES)
      on_conflict? returning_clause?
    ;

insert_target
    : qualified_name (AS colid)?
    ;

insert_column_list
    : colid (',' colid)*
    ;

on_conflict
    : ON CONFLICT ('(' name (',' name)* ')')? DO (NOTHING | UPDATE SET set_clause_list where_clause?)
    ;

returning_clause
    : RETURNING target_list
    ;

updatestmt
    : with_clause? UPDATE relation_expr_opt_alias SET set_clause_list from_clause? where_clause? returning_clause?
    ;

set_clause_list
    : set_clause (',' set_clause)*
    ;

set_clause
    : colid indirection? '=' a_expr
    ;

deletestmt
    : with_clause? DELETE FROM relation_expr_opt_alias (USING from_list)? where_clause? returning_clause?
    ;

createstmt
    : CREATE (TEMP | TEMPORARY)? TABLE (IF NOT EXISTS)? qualified_name
      ( '(' column_def (',' column_def)* ')'
      | AS selectstmt
      )
    ;

viewstmt
    : CREATE (OR REPLACE)? VIEW qualified_name name_list_? AS selectstmt
    ;

column_def
    : colid typename column_constraint*
    ;

column_constraint
    : NOT? NULL
    | PRIMARY KEY
    | UNIQUE
    | DEFAULT a_expr
    | REFERENCES qualified_name ('(' name ')')?
    ;

typename
    : colid ('.' colid)* ('(' expr_list ')')? ('[' ']')*
    | colid colid ('(' expr_list ')')?
    ;

a_expr
    : c_expr
    | ('+' | '-') a_expr
    | a_expr '::' typename
    | a_expr ('*' | '/' | '%') a_expr
    | a_expr ('+' | '-') a_expr
    | a_expr '||' a_expr
    | a_expr ('<' | '>' | '=' | '<=' | '>=' | '<>' | '!=') a_expr
    | a_expr ('<' | '>' | '=' | '<=' | '>=' | '<>' | '!=') (ANY | ALL | SOME) '(' (a_expr | selectstmt) ')'
    | a_expr NOT? (LIKE | ILIKE) a_expr
    | a_expr IS NOT? (NULL | TRUE | FALSE | DISTINCT FROM a_expr)
    | a_expr (ISNULL | NOTNULL)
    | a_expr NOT? BETWEEN a_expr AND a_expr
    | a_expr NOT? IN (select_with_parens | '(' expr_list ')')
    | NOT a_expr
    | a_expr AND a_expr
    | a_expr OR a_expr
    ;

c_expr
    : EXISTS select_with_parens
    | select_with_parens indirection?
    | columnref
    | aexprconst
    | PARAM
    | '(' a_expr ')' indirection?
    | func_application
    | case_expr
    | ARRAY '[' expr_list? ']'
    ;

case_expr
    : CASE a_expr? (WHEN a_expr THEN a_expr)+ (ELSE a_expr)? END
    ;

func_application
    : func_name '(' (DISTINCT? func_arg_list sort_clause? | '*')? ')' over_clause?
    | CAST '(' a_expr AS typename ')'
    | EXTRACT '(' colid FROM a_expr ')'
    ;

func_name
    : colid indirection?
    ;

func_arg_list
    : func_arg (',' func_arg)*
    ;

func_arg
    : a_expr
    | colid ('=>' | ':=') a_expr
    ;

over_clause
    : OVER '(' (PARTITION BY expr_list)? sort_clause? ')'
    | OVER colid
    ;

columnref
    : colid indirection?
    ;

expr_list
    : a_expr (',' a_expr)*
    ;

aexprconst
    : NUMBER
    | STRING
    | NULL
    | TRUE
    | FALSE
    | typename STRING
    ;

name
    : colid
    ;

colid
    : IDENTIFIER
    | QUOTED_IDENTIFIER
    | unreserved_keyword
    ;

collabel
    : colid
    | reserved_keyword
    ;

// Words the lexer knows that may still name a table, a column or an alias.
unreserved_keyword
    : CONFLICT | DO | FIRST | LAST | MATERIALIZED | NOTHING | NULLS | ORDINALITY | OVER | PARTITION
    | RECURSIVE | REPLACE | RETURNING | TEMP | TEMPORARY | VIEW | KEY | VALUES | EXTRACT
    ;

reserved_keyword
    : ALL | AND | ANY | ARRAY | AS | ASC | CASE | CAST | CREATE | DEFAULT | DESC | DISTINCT | ELSE | END | EXCEPT
    | FALSE | FROM | GROUP | HAVING | IN | INTERSECT | INTO | LIMIT | NOT | NULL | OFFSET | ON | ONLY | OR
    | ORDER | PRIMARY | REFERENCES | SELECT | SOME | TABLE | THEN | TRUE | UNION | UNIQUE | USING | WHEN | WHERE | WITH
    ;

ALL: 'ALL';
AND: 'AND';
ANY: 'ANY';
ARRAY: 'ARRAY';
AS: 'AS';
ASC: 'ASC';
BETWEEN: 'BETWEEN';
BY: 'BY';
CASE: 'CASE';
CAST: 'CAST';
CONFLICT: 'CONFLICT';
CREATE: 'CREATE';
CROSS: 'CROSS';
DEFAULT: 'DEFAULT';
DELETE: 'DELETE';
DESC: 'DESC';
DISTINCT: 'DISTINCT';
DO: 'DO';
ELSE: 'ELSE';
END: 'END';
EXCEPT: 'EXCEPT';
EXISTS: 'EXISTS';
EXTRACT: 'EXTRACT';
FALSE: 'FALSE';
FIRST: 'FIRST';
FROM: 'FROM';
FULL: 'FULL';
GROUP: 'GROUP';
HAVING: 'HAVING';
IF: 'IF';
ILIKE: 'ILIKE';
IN: 'IN';
INNER: 'INNER';
INSERT: 'INSERT';
INTERSECT: 'INTERSECT';
INTO: 'INTO';
IS: 'IS';
ISNULL: 'ISNULL';
JOIN: 'JOIN';
KEY: 'KEY';
LAST: 'LAST';
LATERAL: 'LATERAL';
LEFT: 'LEFT';
LIKE: 'LIKE';
LIMIT: 'LIMIT';
MATERIALIZED: 'MATERIALIZED';
NATURAL: 'NATURAL';
NOT: 'NOT';
NOTHING: 'NOTHING';
NOTNULL: 'NOTNULL';
NULL: 'NULL';
NULLS: 'NULLS';
OFFSET: 'OFFSET';
ON: 'ON';
ONLY: 'ONLY';
OR: 'OR';
ORDER: 'ORDER';
ORDINALITY: 'ORDINALITY';
OUTER: 'OUTER';
OVER: 'OVER';
PARTITION: 'PARTITION';
PRIMARY: 'PRIMARY';
RECURSIVE: 'RECURSIVE';
REFERENCES: 'REFERENCES';
REPLACE: 'REPLACE';
RETURNING: 'RETURNING';
RIGHT: 'RIGHT';
SELECT: 'SELECT';
SET: 'SET';
SOME: 'SOME';
TABLE: 'TABLE';
TEMP: 'TEMP';
TEMPORARY: 'TEMPORARY';
THEN: 'THEN';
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

IDENTIFIER: [A-Z_\u0080-\uFFFF] [A-Z_0-9$\u0080-\uFFFF]*;
QUOTED_IDENTIFIER: '"' (~'"' | '""')* '"';
STRING: 'E'? '\'' (~'\'' | '\'\'' | '\\\'')* '\'' | '$$' .*? '$$';
NUMBER: ([0-9]+ ('.' [0-9]*)? | '.' [0-9]+) ('E' [-+]? [0-9]+)?;
PARAM: '$' [0-9]+;

LINE_COMMENT: '--' ~[\r\n]* -> channel(HIDDEN);
BLOCK_COMMENT: '/*' .*? ('*/' | EOF) -> channel(HIDDEN);
WS: [ \t\r\n]+ -> channel(HIDDEN);

TYPECAST: '::';
ARROW: '=>';
COLON_EQUALS: ':=';
LESS_EQUALS: '<=';
GREATER_EQUALS: '>=';
NOT_EQUALS: '<>';
NOT_EQUALS2: '!=';
CONCAT: '||';
EQUAL: '=';
LT: '<';
GT: '>';
DOT: '.';
COMMA: ',';
SEMI: ';';
COLON: ':';
OPEN_PAREN: '(';
CLOSE_PAREN: ')';
OPEN_BRACKET: '[';
CLOSE_BRACKET: ']';
STAR: '*';
PLUS: '+';
MINUS: '-';
SLASH: '/';
PERCENT: '%';
UNEXPECTED_CHAR: .;
