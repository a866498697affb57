namespace LINQPad;

// Smallest declaration that IRuntimeUIServices needs; the picker cluster owns this file and writes the class.
public class SyntaxColoredText
{
}
