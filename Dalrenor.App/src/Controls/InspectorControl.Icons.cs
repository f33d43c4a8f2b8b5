using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Controls.Shared;

namespace Dalrenor.App.Controls
{
    public sealed partial class InspectorControl
    {
        private FluentIcon volumeKfNextIcon;
        private FluentIcon volumeKfStampIcon;
        private FluentIcon volumeKfPrevIcon;
        private FluentIcon cropKfNextIcon;
        private FluentIcon cropKfPrevIcon;
        private FluentIcon rotationKfNextIcon;
        private FluentIcon rotationKfPrevIcon;
        private FluentIcon positionKfNextIcon;
        private FluentIcon positionKfPrevIcon;
        private FluentIcon scaleKfNextIcon;
        private FluentIcon scaleKfPrevIcon;
        private FluentIcon opacityKfNextIcon;
        private FluentIcon opacityKfPrevIcon;
        private FluentIcon cropKfStampIcon;
        private FluentIcon opacityKfStampIcon;
        private FluentIcon rotationKfStampIcon;
        private FluentIcon positionKfStampIcon;
        private FluentIcon scaleKfStampIcon;
        private FluentIcon transitionRemoveIcon;
        private FluentIcon copyMediaPathIcon;
        private FluentIcon revealMediaPathIcon;
        private FluentIcon mediaAssetRevealInTimelineIcon;
        private FluentIcon mediaAssetAddTagIcon;
        private FluentIcon mediaAssetRenameIcon;
        private FluentIcon revealProjectPathIcon;

        private FluentIcon warningIcon;
        private FluentIcon secondWarningIcon;
        private FluentIcon thirdWarningIcon;
        private FluentIcon mediaPathLinkIcon;
        private FluentIcon mediaAssetLinkIcon;
        private FluentIcon mediaAssetTimelineIcon;

        // Gives every inspector button its icon; the icon colour follows the button's foreground.
        private void InitializeIcons()
        {
            volumeKfNextIcon = CreateButtonIcon(VolumeKfNextBtn, Icons.ArrowNext);
            volumeKfStampIcon = CreateButtonIcon(VolumeKfStampBtn, Icons.Diamond);
            volumeKfPrevIcon = CreateButtonIcon(VolumeKfPrevBtn, Icons.ArrowPrevious);
            cropKfNextIcon = CreateButtonIcon(CropKfNextBtn, Icons.ArrowNext);
            cropKfPrevIcon = CreateButtonIcon(CropKfPrevBtn, Icons.ArrowPrevious);
            rotationKfNextIcon = CreateButtonIcon(RotationKfNextBtn, Icons.ArrowNext);
            rotationKfPrevIcon = CreateButtonIcon(RotationKfPrevBtn, Icons.ArrowPrevious);
            positionKfNextIcon = CreateButtonIcon(PositionKfNextBtn, Icons.ArrowNext);
            positionKfPrevIcon = CreateButtonIcon(PositionKfPrevBtn, Icons.ArrowPrevious);
            scaleKfNextIcon = CreateButtonIcon(ScaleKfNextBtn, Icons.ArrowNext);
            scaleKfPrevIcon = CreateButtonIcon(ScaleKfPrevBtn, Icons.ArrowPrevious);
            opacityKfNextIcon = CreateButtonIcon(OpacityKfNextBtn, Icons.ArrowNext);
            opacityKfPrevIcon = CreateButtonIcon(OpacityKfPrevBtn, Icons.ArrowPrevious);
            cropKfStampIcon = CreateButtonIcon(CropKfStampBtn, Icons.Diamond);
            opacityKfStampIcon = CreateButtonIcon(OpacityKfStampBtn, Icons.Diamond);
            rotationKfStampIcon = CreateButtonIcon(RotationKfStampBtn, Icons.Diamond);
            positionKfStampIcon = CreateButtonIcon(PositionKfStampBtn, Icons.Diamond);
            scaleKfStampIcon = CreateButtonIcon(ScaleKfStampBtn, Icons.Diamond);
            transitionRemoveIcon = CreateButtonIcon(TransitionRemoveButton, Icons.Delete);
            copyMediaPathIcon = CreateButtonIcon(CopyMediaPathBtn, Icons.Copy);
            revealMediaPathIcon = CreateButtonIcon(RevealMediaPathBtn, Icons.Folder);
            mediaAssetRevealInTimelineIcon = CreateButtonIcon(MediaAssetRevealInTimelineBtn, Icons.Timeline);
            mediaAssetAddTagIcon = CreateButtonIcon(MediaAssetAddTagBtn, Icons.Add);
            mediaAssetRenameIcon = CreateButtonIcon(MediaAssetRenameBtn, Icons.Rename);
            revealProjectPathIcon = CreateButtonIcon(RevealProjectPathBtn, Icons.Folder);

            warningIcon = new FluentIcon { Icon = Icons.Warning };
            secondWarningIcon = new FluentIcon { Icon = Icons.Warning };
            thirdWarningIcon = new FluentIcon { Icon = Icons.Warning };
            mediaPathLinkIcon = new FluentIcon { Icon = Icons.Link };
            mediaAssetLinkIcon = new FluentIcon { Icon = Icons.Link };
            mediaAssetTimelineIcon = new FluentIcon { Icon = Icons.Timeline };
        }

        private static FluentIcon CreateButtonIcon(Button button, IconDefinition icon)
        {
            var fluentIcon = new FluentIcon { Icon = icon };
            if (button is not null)
            {
                fluentIcon.Fill = button.Foreground;
                button.RegisterPropertyChangedCallback(Control.ForegroundProperty, (sender, property) => fluentIcon.Fill = button.Foreground);
                button.Content = fluentIcon;
            }

            return fluentIcon;
        }
    }
}
