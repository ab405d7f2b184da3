using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using GalroDex.App.Ui;

namespace GalroDex.App;

internal enum ComposeKind { New, Reply, ReplyAll, Forward }
