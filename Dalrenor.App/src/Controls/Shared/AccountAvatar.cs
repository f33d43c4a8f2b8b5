/*
 * Shows a round account picture for a signed-in user and a person glyph otherwise, with both
 * stacked in one grid and only one visible at a time. Update is the only entry point: the
 * constructor calls it with nulls, and later callers pass the account fields. The last user id and
 * picture link are kept so that a repeat call with the same pair leaves the loaded bitmap alone.
 * Each new link gets a fresh BitmapImage whose failure clears the picture only while it is still
 * the current one.
 */
namespace Dalrenor.App.Controls.Shared;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Theme;
using Dalrenor.Core.Account;

/// <summary>
/// The signed-in user's Google profile picture, or a circled person icon when signed out.
///
/// <para>The image is the avatar link Google already returned (<c>AccountProfile.GoogleAvatarUrl</c>
/// resizes it to the circle's slot) - the application fetches and caches nothing, and loads the
/// picture only after a sign-in has fetched one. The glyph state is local: nothing in this
/// control knows how to sign in or out, it only reports which state it is showing.</para>
/// </summary>
public sealed class AccountAvatar : Grid
{
    private readonly PersonPicture _picture;
    private readonly FluentIcon _signedOut;
    /// <summary>
    /// The bitmap most recently started; the ImageFailed handler compares against it so a late
    /// failure from a replaced image cannot clear the newer one.
    /// </summary>
    private BitmapImage _image;
    /// <summary>
    /// _avatarUrl and _userId hold the pair last shown, and together they decide whether Update can
    /// return early.
    /// </summary>
    private string _avatarUrl;
    private string _userId;

    public AccountAvatar()
    {
        Width = Height = 24;
        // The circle and its children take no hit testing, so pointer input reaches the element
        // behind them.
        IsHitTestVisible = false;

        _picture = new PersonPicture
        {
            Background = AppTheme.Background.RaisedBrush,
            Foreground = AppTheme.Text.SecondaryBrush,
            IsTabStop = false,
        };
        _signedOut = new FluentIcon
        {
            Icon = Icons.Person,
            Width = 18,
            Height = 18,
            Fill = AppTheme.Text.MutedBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The circle is decoration: the account button's name already says who is signed in.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_picture, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_signedOut, AccessibilityView.Raw);

        Children.Add(_picture);
        Children.Add(_signedOut);

        // The circle is sized by its container: the account button's sidebar variant is wider.
        _picture.SetBinding(FrameworkElement.WidthProperty, new Binding { Source = this, Path = new PropertyPath(nameof(Width)) });
        _picture.SetBinding(FrameworkElement.HeightProperty, new Binding { Source = this, Path = new PropertyPath(nameof(Height)) });

        // With all nulls the early-return check matches the fields' initial nulls, but the
        // visibility and DisplayName writes come before that check, so the glyph still shows.
        Update(null, null, null, null);
    }

    /// <summary>Shows the given account; a null <paramref name="userId"/> means signed out.</summary>
    public void Update(string userId, string displayName, string email, string avatarUrl)
    {
        // Whitespace-only ids count as signed out, so a " " id shows the glyph.
        var signedIn = !string.IsNullOrWhiteSpace(userId);

        _picture.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        _signedOut.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // Only set while displaying - PersonPicture derives initials and colour from this.
        _picture.DisplayName = signedIn ? displayName ?? email ?? "" : "";

        // A signed-out call always yields a null url, which skips loading below after the old
        // picture is dropped.
        var url = signedIn ? AccountProfile.GoogleAvatarUrl(avatarUrl) : null;
        if (userId == _userId && url == _avatarUrl)
        {
            return; // The same picture, from a refresh that changed something unrelated.
        }

        // A different account (or a refreshed link): drop the old picture first, so switching
        // accounts never flashes the previous account's face, and load the new one.
        _userId = userId;
        _avatarUrl = url;
        _image = null;
        _picture.ProfilePicture = null;

        if (url is null)
        {
            return;
        }

        // Decoding at 80 pixels wide, rather than at the file's full size, bounds the memory the
        // bitmap holds.
        var image = _image = new BitmapImage { DecodePixelWidth = 80 };
        image.ImageFailed += (_, _) =>
        {
            // A dead or moved picture link: keep the person silhouette rather than a broken one.
            if (ReferenceEquals(_image, image))
            {
                _picture.ProfilePicture = null;
            }
        };
        // The failure handler is attached before UriSource is assigned, and assigning it starts
        // the load.
        image.UriSource = new Uri(url);
        _picture.ProfilePicture = image;
    }
}
