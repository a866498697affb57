/*
 * T-SQL grammar of the SQL parser part: the statements its completion and context walkers meet
 * (SELECT with joins, APPLY, subqueries, CTEs and derived tables, INSERT/UPDATE/DELETE, DECLARE,
 * SET, EXEC, IF/WHILE/BEGIN..END, CREATE/ALTER PROCEDURE and TRIGGER). Rule names follow the
 * context class names that TSqlContextVisitor and the T-SQL extractors match by name.
 */
grammar TSql;

options { caseInsensitive = true; }

tsql_file
    : batch (GO batch?)* EOF
    | EOF
    ;

batch
    : sql_clauses
    ;

sql_clauses
    : (sql_clause ';'?)+
    ;

sql_clause
    : dml_clause
    | declare_statement
    | set_statement
    | execute_statement
    | if_statement
    | while_statement
    | block_statement
    | return_statement
    | print_statement
    | create_or_alter_procedure
    | create_or_alter_trigger
    ;

dml_clause
    : select_statement_standalone
    | insert_statement
    | update_statement
    | delete_statement
    ;

select_statement_standalone
    : with_expression? select_statement
    ;

select_statement
    : query_expression order_by_clause?
    ;

with_expression
    : WITH common_table_expression (',' common_table_expression)*
    ;

common_table_expression
    : id_ ('(' column_name_list ')')? AS '(' select_statement ')'
    ;

column_name_list
    : id_ (',' id_)*
    ;

query_expression
    : (query_specification | '(' query_expression ')') ((UNION ALL? | EXCEPT | INTERSECT) (query_specification | '(' query_expression ')'))*
    ;

query_specification
    : SELECT (ALL | DISTINCT)? top_clause? select_list (INTO full_table_name)? (FROM table_sources)? where_clause? group_by_clause? having_clause?
    ;

top_clause
    : TOP (DECIMAL | '(' expression ')') PERCENT? (WITH TIES)?
    ;

select_list
    : select_list_elem (',' select_list_elem)*
    ;

select_list_elem
    : asterisk
    | LOCAL_ID '=' expression
    | expression_elem
    ;

asterisk
    : (table_name '.')? '*'
    ;

expression_elem
    : column_alias '=' expression
    | expression as_column_alias?
    ;

as_column_alias
    : AS? column_alias
    ;

column_alias
    : id_
    | STRING
    ;

where_clause
    : WHERE search_condition
    ;

group_by_clause
    : GROUP BY expression (',' expression)*
    ;

having_clause
    : HAVING search_condition
    ;

order_by_clause
    : ORDER BY order_by_expression (',' order_by_expression)* (OFFSET expression (ROW | ROWS) (FETCH (FIRST | NEXT) expression (ROW | ROWS) ONLY)?)?
    ;

order_by_expression
    : expression (ASC | DESC)?
    ;

table_sources
    : table_source (',' table_source)*
    ;

table_source
    : table_source_item_joined
    ;

table_source_item_joined
    : table_source_item join_part*
    ;

join_part
    : (INNER | (LEFT | RIGHT | FULL) OUTER?)? JOIN table_source_item ON search_condition
    | CROSS JOIN table_source_item
    | (CROSS | OUTER) APPLY table_source_item
    ;

table_source_item
    : function_call as_table_alias?
    | full_table_name as_table_alias?
    | derived_table as_table_alias? ('(' column_name_list ')')?
    | LOCAL_ID as_table_alias?
    | '(' table_source ')'
    ;

derived_table
    : '(' select_statement ')'
    ;

as_table_alias
    : AS? table_alias
    ;

table_alias
    : id_
    ;

full_table_name
    : id_ ('.' id_)*
    ;

table_name
    : id_ ('.' id_)*
    ;

ddl_object
    : full_table_name
    | LOCAL_ID
    ;

insert_statement
    : with_expression? INSERT INTO? ddl_object ('(' column_name_list ')')? output_clause? insert_source
    ;

insert_source
    : VALUES '(' expression_list ')' (',' '(' expression_list ')')*
    | select_statement
    | execute_statement
    | DEFAULT VALUES
    ;

output_clause
    : OUTPUT select_list (INTO ddl_object ('(' column_name_list ')')?)?
    ;

update_statement
    : with_expression? UPDATE top_clause? ddl_object SET update_elem (',' update_elem)* output_clause? (FROM table_sources)? where_clause?
    ;

update_elem
    : (full_column_name | LOCAL_ID) '=' expression
    ;

delete_statement
    : with_expression? DELETE top_clause? FROM? ddl_object output_clause? (FROM table_sources)? where_clause?
    ;

declare_statement
    : DECLARE LOCAL_ID AS? table_type_definition
    | DECLARE declare_local (',' declare_local)*
    ;

declare_local
    : LOCAL_ID AS? data_type ('=' expression)?
    ;

table_type_definition
    : TABLE '(' column_definition (',' column_definition)* ')'
    ;

column_definition
    : id_ data_type column_option*
    ;

column_option
    : NOT? NULL
    | PRIMARY KEY
    | IDENTITY ('(' DECIMAL ',' DECIMAL ')')?
    | DEFAULT expression
    ;

data_type
    : id_ ('.' id_)* ('(' (DECIMAL | MAX) (',' DECIMAL)? ')')?
    ;

set_statement
    : SET LOCAL_ID ('=' | '+=' | '-=') expression
    | SET id_ (ON | OFF | id_)
    ;

execute_statement
    : (EXEC | EXECUTE) (LOCAL_ID '=')? func_proc_name_schema (execute_arg (',' execute_arg)*)?
    ;

execute_arg
    : (LOCAL_ID '=')? (expression | DEFAULT) (OUTPUT | OUT)?
    ;

func_proc_name_schema
    : id_ ('.' id_)*
    ;

if_statement
    : IF search_condition sql_clause ';'? (ELSE sql_clause)?
    ;

while_statement
    : WHILE search_condition sql_clause
    ;

block_statement
    : BEGIN ';'? sql_clauses? END
    ;

return_statement
    : RETURN expression?
    ;

print_statement
    : PRINT expression
    ;

create_or_alter_procedure
    : (CREATE (OR ALTER)? | ALTER) (PROC | PROCEDURE) func_proc_name_schema
      (procedure_param (',' procedure_param)* | '(' (procedure_param (',' procedure_param)*)? ')')?
      AS sql_clauses
    ;

procedure_param
    : LOCAL_ID AS? data_type ('=' expression)? (OUT | OUTPUT | READONLY)?
    ;

create_or_alter_trigger
    : (CREATE (OR ALTER)? | ALTER) TRIGGER func_proc_name_schema ON full_table_name
      (FOR | AFTER | INSTEAD OF) dml_trigger_operation (',' dml_trigger_operation)* AS sql_clauses
    ;

dml_trigger_operation
    : INSERT
    | UPDATE
    | DELETE
    ;

search_condition
    : NOT search_condition
    | search_condition AND search_condition
    | search_condition OR search_condition
    | predicate
    | '(' search_condition ')'
    ;

predicate
    : EXISTS '(' select_statement ')'
    | expression comparison_operator expression
    | expression comparison_operator (ALL | ANY | SOME) '(' select_statement ')'
    | expression NOT? BETWEEN expression AND expression
    | expression NOT? IN '(' (select_statement | expression_list) ')'
    | expression NOT? LIKE expression
    | expression IS NOT? NULL
    | expression
    ;

comparison_operator
    : '=' | '>' | '<' | '<=' | '>=' | '<>' | '!='
    ;

expression
    : primitive_expression
    | function_call
    | case_expression
    | full_column_name
    | LOCAL_ID
    | '(' expression ')'
    | '(' select_statement ')'
    | '-' expression
    | '~' expression
    | expression ('*' | '/' | '%') expression
    | expression ('+' | '-' | '&' | '^' | '|') expression
    | expression COLLATE id_
    ;

primitive_expression
    : DEFAULT
    | NULL
    | STRING
    | DECIMAL
    | REAL
    | BINARY
    ;

case_expression
    : CASE expression? (WHEN (search_condition | expression) THEN expression)+ (ELSE expression)? END
    ;

function_call
    : (CAST | TRY_CAST) '(' expression AS data_type ')'
    | (CONVERT | TRY_CONVERT) '(' data_type ',' expression (',' expression)? ')'
    | func_proc_name_schema '(' (DISTINCT? expression_list | '*')? ')' over_clause?
    ;

over_clause
    : OVER '(' (PARTITION BY expression_list)? order_by_clause? ')'
    ;

expression_list
    : expression (',' expression)*
    ;

full_column_name
    : id_ ('.' id_)*
    ;

id_
    : ID
    | SQUARE_BRACKET_ID
    | DOUBLE_QUOTE_ID
    | TEMP_ID
    | keyword
    ;

// Words the lexer knows that may still name an object or a column.
keyword
    : AFTER | FIRST | INSTEAD | MAX | NEXT | OFF | ONLY | OUT | OUTPUT | PERCENT | READONLY | ROW | ROWS | TIES
    | OFFSET | FETCH | TRY_CAST | TRY_CONVERT | COLLATE | PARTITION | IDENTITY
    ;

AFTER: 'AFTER';
ALL: 'ALL';
ALTER: 'ALTER';
AND: 'AND';
ANY: 'ANY';
APPLY: 'APPLY';
AS: 'AS';
ASC: 'ASC';
BEGIN: 'BEGIN';
BETWEEN: 'BETWEEN';
BY: 'BY';
CASE: 'CASE';
CAST: 'CAST';
COLLATE: 'COLLATE';
CONVERT: 'CONVERT';
CREATE: 'CREATE';
CROSS: 'CROSS';
DECLARE: 'DECLARE';
DEFAULT: 'DEFAULT';
DELETE: 'DELETE';
DESC: 'DESC';
DISTINCT: 'DISTINCT';
ELSE: 'ELSE';
END: 'END';
EXCEPT: 'EXCEPT';
EXEC: 'EXEC';
EXECUTE: 'EXECUTE';
EXISTS: 'EXISTS';
FETCH: 'FETCH';
FIRST: 'FIRST';
FOR: 'FOR';
FROM: 'FROM';
FULL: 'FULL';
GO: 'GO';
GROUP: 'GROUP';
HAVING: 'HAVING';
IDENTITY: 'IDENTITY';
IF: 'IF';
IN: 'IN';
INNER: 'INNER';
INSERT: 'INSERT';
INSTEAD: 'INSTEAD';
INTERSECT: 'INTERSECT';
INTO: 'INTO';
IS: 'IS';
JOIN: 'JOIN';
KEY: 'KEY';
LEFT: 'LEFT';
LIKE: 'LIKE';
MAX: 'MAX';
NEXT: 'NEXT';
NOT: 'NOT';
NULL: 'NULL';
OF: 'OF';
OFF: 'OFF';
OFFSET: 'OFFSET';
ON: 'ON';
ONLY: 'ONLY';
OR: 'OR';
ORDER: 'ORDER';
OUT: 'OUT';
OUTER: 'OUTER';
OUTPUT: 'OUTPUT';
OVER: 'OVER';
PARTITION: 'PARTITION';
PERCENT: 'PERCENT';
PRIMARY: 'PRIMARY';
PRINT: 'PRINT';
PROC: 'PROC';
PROCEDURE: 'PROCEDURE';
READONLY: 'READONLY';
RETURN: 'RETURN';
RIGHT: 'RIGHT';
ROW: 'ROW';
ROWS: 'ROWS';
SELECT: 'SELECT';
SET: 'SET';
SOME: 'SOME';
TABLE: 'TABLE';
THEN: 'THEN';
TIES: 'TIES';
TOP: 'TOP';
TRIGGER: 'TRIGGER';
TRY_CAST: 'TRY_CAST';
TRY_CONVERT: 'TRY_CONVERT';
UNION: 'UNION';
UPDATE: 'UPDATE';
VALUES: 'VALUES';
WHEN: 'WHEN';
WHERE: 'WHERE';
WHILE: 'WHILE';
WITH: 'WITH';

LOCAL_ID: '@' '@'? [A-Z_0-9#$@]*;
TEMP_ID: '#' '#'? [A-Z_0-9#$@]+;
ID: [A-Z_] [A-Z_0-9#$@]*;
SQUARE_BRACKET_ID: '[' (~']' | ']]')* ']';
DOUBLE_QUOTE_ID: '"' (~'"' | '""')* '"';
STRING: 'N'? '\'' (~'\'' | '\'\'')* '\'';
BINARY: '0X' [0-9A-F]*;
DECIMAL: [0-9]+;
REAL: ([0-9]+ '.' [0-9]* | '.' [0-9]+) ('E' [+-]? [0-9]+)?;

LINE_COMMENT: '--' ~[\r\n]* -> channel(HIDDEN);
BLOCK_COMMENT: '/*' (BLOCK_COMMENT | .)*? '*/' -> channel(HIDDEN);
WS: [ \t\r\n]+ -> channel(HIDDEN);

EQ: '=';
PLUS_EQ: '+=';
MINUS_EQ: '-=';
GE: '>=';
LE: '<=';
NE: '<>';
NE2: '!=';
GT: '>';
LT: '<';
DOT: '.';
COMMA: ',';
SEMI: ';';
LPAREN: '(';
RPAREN: ')';
STAR: '*';
DIVIDE: '/';
MODULE: '%';
PLUS: '+';
MINUS: '-';
BIT_NOT: '~';
BIT_OR: '|';
BIT_AND: '&';
BIT_XOR: '^';
ANY_OTHER: .;
