// The namespaces that 010's files take for granted (WPF's, and the BCL's beyond the SDK's implicit set).
global using System.IO;
global using System.Text;
global using System.Text.RegularExpressions;
global using System.Globalization;
global using System.Xml.Linq;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Controls.Primitives;
global using System.Windows.Data;
global using System.Windows.Documents;
global using System.Windows.Input;
global using System.Windows.Media;
global using System.Windows.Threading;
global using LINQPad.Threading;
