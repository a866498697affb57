// The files of this part were written against the SDK's implicit usings of a plain (non-WPF, non-WinForms)
// project; those of a WPF+WinForms project add System.Drawing and System.Windows.Forms, which make Brush,
// Color, TextBox … ambiguous. So implicit usings are off and the plain set is given here.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Net.Http;
global using System.Threading;
global using System.Threading.Tasks;
