namespace LINQPad;

// Smallest declaration that IRuntimeUIServices needs; the charts cluster owns this class and writes it.
public class LINQPadChart
{
}
