/*
 * Names the small marks a menu row can show: a check, a dot, or a right or down chevron.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;

namespace Dalrenor.App.Controls.Shared;

public enum MenuGlyphKind { Check, Dot, ChevronRight, ChevronDown }
