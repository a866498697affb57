/*
 * Records that hold API type declarations and their member signatures, grouped under a named
 * library.
 */
namespace LINQPad.UI.AI;

record ApiTypeSignature(string TypeDeclaration, string[] Members);

record ApiTypeSignatureLibrary(string LibraryName, ApiTypeSignature[] TypeSignatures);
