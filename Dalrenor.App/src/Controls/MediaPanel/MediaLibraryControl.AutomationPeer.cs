/*
 * Gives each selectable media tile an automation peer that automation clients see as an invokable
 * list item. It answers Invoke pattern queries with itself, so an automation Invoke runs the
 * owning tile's InvokeAction delegate.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Controls.MediaPanel;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Generation;
using Dalrenor.Media;
using Dalrenor.Mcp;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl : UserControl, Dalrenor.App.Views.Editor.IEditorPanelSurface
{
    private sealed partial class SelectableMediaBorder : Grid
    {
        private sealed partial class SelectableMediaBorderPeer : FrameworkElementAutomationPeer, Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider
        {
            /// <summary>
            /// Reporting ListItem presents each tile as an entry of a list rather than as a plain
            /// panel.
            /// </summary>
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ListItem;

            /// <summary>
            /// Only the Invoke pattern is served here; every other pattern request goes to the base
            /// peer.
            /// </summary>
            protected override object? GetPatternCore(PatternInterface patternInterface)
                => patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);

            /// <summary>
            /// When InvokeAction is null, the null-conditional call does nothing instead of
            /// throwing.
            /// </summary>
            public void Invoke() => _owner.InvokeAction?.Invoke();
        }
    }
}
