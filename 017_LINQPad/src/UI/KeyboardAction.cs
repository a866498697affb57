/*
 * Records one key going down or up and the time it happened.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using NuGet.Versioning;

namespace LINQPad.UI;

internal record KeyboardAction( Key Key, bool IsDown, DateTime Time );
