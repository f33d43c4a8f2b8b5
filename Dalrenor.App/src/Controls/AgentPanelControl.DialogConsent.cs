/*
 * Part of the agent panel class: image file extensions, a width for images from tool results, a
 * picker row record, and an adapter that answers the agent's tool-consent requests. DialogConsent
 * posts each request to the panel's dispatcher queue, awaits the panel's consent dialog there, and
 * returns the answer through a task completion source.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.App;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.VisualBasic;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Text;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using WinRT;
using WinRT.Interop;
using Dalrenor.App.Theme;
using Dalrenor.App.Views;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Controls;
using Dalrenor.Core.Agent;
using Dalrenor.Media;

namespace Dalrenor.App.Controls
{
    public sealed partial class AgentPanelControl : UserControl
    {
        private static readonly string[] ImageExtensions =
        [
            ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff", ".heic",
        ];

        /// <summary>
        /// Computed once when the type initializes, so later changes to the MdSmMd padding do not
        /// affect it.
        /// </summary>
        private static readonly double ToolImageMaxWidth = BubbleMaxWidth - AppTheme.Padding.MdSmMd.Left
                                                      - AppTheme.Padding.MdSmMd.Right;

        private sealed class DialogConsent(AgentPanelControl panel) : IAgentToolConsent
        {
            public async Task<AgentToolApproval> AskAsync(AgentToolConsentRequest request, CancellationToken cancellationToken)
            {
                // Asynchronous continuations keep the awaiting caller from resuming inline on the
                // UI thread inside TrySetResult.
                var answer = new TaskCompletionSource<AgentToolApproval>(TaskCreationOptions.RunContinuationsAsynchronously);
                // If the queue refuses the work, nothing would ever complete the answer, so the
                // call throws at once rather than waiting forever.
                if (!panel.DispatcherQueue.TryEnqueue(async () =>
                    {
                        try
                        {
                            answer.TrySetResult(await panel.AskConsentAsync(request, cancellationToken).ConfigureAwait(true));
                        }
                        catch (Exception ex)
                        {
                            answer.TrySetException(ex);
                        }
                    }))
                {
                    throw new InvalidOperationException("the agent panel is closed");
                }
                // Cancellation ends the wait even while the dialog stays open; whichever of result
                // or cancellation arrives first wins, as later Try calls do nothing.
                using var _ = cancellationToken.Register(() => answer.TrySetCanceled(cancellationToken));
                return await answer.Task.ConfigureAwait(false);
            }
        }
    }
}
