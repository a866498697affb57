/*
 * Record pairing a raw command line with its split argument array.
 */
namespace LINQPad.UI.Interop;

record SingleInstanceArguments (string CommandLine, string[] CommandLineArgs);
