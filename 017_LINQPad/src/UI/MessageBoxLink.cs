/*
 * Holds a link's text and its click handler, which receives the owner window.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;

namespace LINQPad.UI
{
    record MessageBoxLink(string Text, Func<Window, int?> OnClick);
}
