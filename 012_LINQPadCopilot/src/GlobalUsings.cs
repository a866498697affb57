// Namespaces that the part's files use without a using directive.
global using LINQPad.IO;
global using LINQPad.SumTypes;
global using LINQPad.AI;
