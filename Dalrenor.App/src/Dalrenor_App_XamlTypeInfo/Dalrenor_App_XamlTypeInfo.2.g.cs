#nullable disable
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace Dalrenor.App.Dalrenor_App_XamlTypeInfo
{
    partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    _otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider;
                    provider = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    _otherProviders.Add(provider);
                }
                return _otherProviders;
            }
        }
		
		
		private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
		{
			global::Microsoft.UI.Xaml.Markup.IXamlType returnValue = null;
			global::Microsoft.UI.Xaml.Markup.IXamlType secondChoice = null;
			foreach(global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
				returnValue = provider.GetXamlType(typeName);
				if (returnValue != null)
				{
					if(returnValue.IsConstructible)
					{
						return returnValue;
					}
					else
					{
						secondChoice = returnValue;
					}
				}
			}
			return secondChoice;
		}
		
		private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
		{
			global::Microsoft.UI.Xaml.Markup.IXamlType returnValue = null;
			global::Microsoft.UI.Xaml.Markup.IXamlType secondChoice = null;
			foreach(global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
				returnValue = provider.GetXamlType(type);
				if (returnValue != null)
				{
					if(returnValue.IsConstructible)
					{
						return returnValue;
					}
					else
					{
						secondChoice = returnValue;
					}
				}
			}
			return secondChoice;
		}

        global::System.Object get_0_XamlControlsResources_UseCompactResources(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            return that.UseCompactResources;
        }
		void set_0_XamlControlsResources_UseCompactResources(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            that.UseCompactResources = (global::System.Boolean)Value;
        }

        global::System.Object get_1_CornerRadius_TopLeft(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopLeft;
        }
		void set_1_CornerRadius_TopLeft(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopLeft = (global::System.Double)Value;
        }

        global::System.Object get_2_CornerRadius_TopRight(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopRight;
        }
		void set_2_CornerRadius_TopRight(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopRight = (global::System.Double)Value;
        }

        global::System.Object get_3_CornerRadius_BottomRight(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomRight;
        }
		void set_3_CornerRadius_BottomRight(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomRight = (global::System.Double)Value;
        }

        global::System.Object get_4_CornerRadius_BottomLeft(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomLeft;
        }
		void set_4_CornerRadius_BottomLeft(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomLeft = (global::System.Double)Value;
        }

        global::System.Object get_5_Thickness_Left(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Left;
        }
		void set_5_Thickness_Left(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Left = (global::System.Double)Value;
        }

        global::System.Object get_6_Thickness_Top(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Top;
        }
		void set_6_Thickness_Top(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Top = (global::System.Double)Value;
        }

        global::System.Object get_7_Thickness_Right(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Right;
        }
		void set_7_Thickness_Right(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Right = (global::System.Double)Value;
        }

        global::System.Object get_8_Thickness_Bottom(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Bottom;
        }
		void set_8_Thickness_Bottom(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Bottom = (global::System.Double)Value;
        }

        global::System.Object get_9_ProgressRing_IsActive(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsActive;
        }
		void set_9_ProgressRing_IsActive(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsActive = (global::System.Boolean)Value;
        }

        global::System.Object get_10_ProgressRing_IsIndeterminate(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsIndeterminate;
        }
		void set_10_ProgressRing_IsIndeterminate(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsIndeterminate = (global::System.Boolean)Value;
        }

        global::System.Object get_11_ProgressRing_Maximum(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Maximum;
        }
		void set_11_ProgressRing_Maximum(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Maximum = (global::System.Double)Value;
        }

        global::System.Object get_12_ProgressRing_Minimum(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Minimum;
        }
		void set_12_ProgressRing_Minimum(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Minimum = (global::System.Double)Value;
        }

        global::System.Object get_13_ProgressRing_TemplateSettings(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.TemplateSettings;
        }

        global::System.Object get_14_ProgressRing_Value(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Value;
        }
		void set_14_ProgressRing_Value(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Value = (global::System.Double)Value;
        }

        global::System.Object get_15_AccountControl_ShowHeading(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.AccountControl)instance;
            return that.ShowHeading;
        }
		void set_15_AccountControl_ShowHeading(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.AccountControl)instance;
            that.ShowHeading = (global::System.Boolean)Value;
        }

        global::System.Object get_16_InfoBar_Content(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Content;
        }
		void set_16_InfoBar_Content(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Content = (global::System.Object)Value;
        }

        global::System.Object get_17_InfoBar_IsClosable(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IsClosable;
        }
		void set_17_InfoBar_IsClosable(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IsClosable = (global::System.Boolean)Value;
        }

        global::System.Object get_18_InfoBar_IsOpen(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IsOpen;
        }
		void set_18_InfoBar_IsOpen(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IsOpen = (global::System.Boolean)Value;
        }

        global::System.Object get_19_InfoBar_Severity(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Severity;
        }
		void set_19_InfoBar_Severity(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)Value;
        }

        global::System.Object get_20_InfoBar_Title(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Title;
        }
		void set_20_InfoBar_Title(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Title = (global::System.String)Value;
        }

        global::System.Object get_21_InfoBar_ActionButton(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.ActionButton;
        }
		void set_21_InfoBar_ActionButton(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)Value;
        }

        global::System.Object get_22_InfoBar_CloseButtonCommand(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.CloseButtonCommand;
        }
		void set_22_InfoBar_CloseButtonCommand(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.CloseButtonCommand = (global::System.Windows.Input.ICommand)Value;
        }

        global::System.Object get_23_InfoBar_CloseButtonCommandParameter(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.CloseButtonCommandParameter;
        }
		void set_23_InfoBar_CloseButtonCommandParameter(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.CloseButtonCommandParameter = (global::System.Object)Value;
        }

        global::System.Object get_24_InfoBar_CloseButtonStyle(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.CloseButtonStyle;
        }
		void set_24_InfoBar_CloseButtonStyle(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }

        global::System.Object get_25_InfoBar_ContentTemplate(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.ContentTemplate;
        }
		void set_25_InfoBar_ContentTemplate(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }

        global::System.Object get_26_InfoBar_IconSource(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IconSource;
        }
		void set_26_InfoBar_IconSource(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }

        global::System.Object get_27_InfoBar_IsIconVisible(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.IsIconVisible;
        }
		void set_27_InfoBar_IsIconVisible(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.IsIconVisible = (global::System.Boolean)Value;
        }

        global::System.Object get_28_InfoBar_Message(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Message;
        }
		void set_28_InfoBar_Message(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Message = (global::System.String)Value;
        }

        global::System.Object get_29_InfoBar_TemplateSettings(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.TemplateSettings;
        }

        global::System.Object get_30_FluentIcon_Fill(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.FluentIcon)instance;
            return that.Fill;
        }
		void set_30_FluentIcon_Fill(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.FluentIcon)instance;
            that.Fill = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        global::System.Object get_31_FluentIcon_Icon(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.FluentIcon)instance;
            return that.Icon;
        }
		void set_31_FluentIcon_Icon(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.FluentIcon)instance;
            that.Icon = (global::Dalrenor.App.Controls.Shared.IconDefinition)Value;
        }

        global::System.Object get_32_AgentPanelControl_IsChatConfigured(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.AgentPanelControl)instance;
            return that.IsChatConfigured;
        }

        global::System.Object get_33_SectionHeader_Title(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            return that.Title;
        }
		void set_33_SectionHeader_Title(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            that.Title = (global::System.String)Value;
        }

        global::System.Object get_34_SectionHeader_SectionId(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            return that.SectionId;
        }
		void set_34_SectionHeader_SectionId(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            that.SectionId = (global::System.String)Value;
        }

        global::System.Object get_35_SectionHeader_SectionContent(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            return that.SectionContent;
        }
		void set_35_SectionHeader_SectionContent(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            that.SectionContent = (global::System.Object)Value;
        }

        global::System.Object get_36_SectionHeader_IsExpanded(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            return that.IsExpanded;
        }
		void set_36_SectionHeader_IsExpanded(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            that.IsExpanded = (global::System.Boolean)Value;
        }

        global::System.Object get_37_SectionHeader_HasToggle(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            return that.HasToggle;
        }
		void set_37_SectionHeader_HasToggle(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            that.HasToggle = (global::System.Boolean)Value;
        }

        global::System.Object get_38_SectionHeader_IsOn(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            return that.IsOn;
        }
		void set_38_SectionHeader_IsOn(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            that.IsOn = (global::System.Boolean)Value;
        }

        global::System.Object get_39_SectionHeader_ToggleOnContent(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            return that.ToggleOnContent;
        }
		void set_39_SectionHeader_ToggleOnContent(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            that.ToggleOnContent = (global::System.String)Value;
        }

        global::System.Object get_40_SectionHeader_ToggleOffContent(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            return that.ToggleOffContent;
        }
		void set_40_SectionHeader_ToggleOffContent(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.SectionHeader)instance;
            that.ToggleOffContent = (global::System.String)Value;
        }

        global::System.Object get_41_MenuBar_Items(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.MenuBar)instance;
            return that.Items;
        }

        global::System.Object get_42_MenuBarItem_Items(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.MenuBarItem)instance;
            return that.Items;
        }

        global::System.Object get_43_MenuBarItem_Title(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.MenuBarItem)instance;
            return that.Title;
        }
		void set_43_MenuBarItem_Title(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.MenuBarItem)instance;
            that.Title = (global::System.String)Value;
        }

        global::System.Object get_44_RadioMenuFlyoutItem_GroupName(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem)instance;
            return that.GroupName;
        }
		void set_44_RadioMenuFlyoutItem_GroupName(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem)instance;
            that.GroupName = (global::System.String)Value;
        }

        global::System.Object get_45_RadioMenuFlyoutItem_IsChecked(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem)instance;
            return that.IsChecked;
        }
		void set_45_RadioMenuFlyoutItem_IsChecked(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem)instance;
            that.IsChecked = (global::System.Boolean)Value;
        }

        global::System.Object get_46_RadioMenuFlyoutItem_AreCheckStatesEnabled(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem)instance;
            return global::Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem.GetAreCheckStatesEnabled(that);
        }
		void set_46_RadioMenuFlyoutItem_AreCheckStatesEnabled(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem)instance;
            global::Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem.SetAreCheckStatesEnabled(that, (global::System.Boolean)Value);
        }

        global::System.Object get_47_EditorTitleBarControl_DragRegion(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Editor.EditorTitleBarControl)instance;
            return that.DragRegion;
        }

        global::System.Object get_48_EditorTitleBarControl_ProjectTitle(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Editor.EditorTitleBarControl)instance;
            return that.ProjectTitle;
        }

        global::System.Object get_49_EditorTitleBarControl_IsLiveGestureActive(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Editor.EditorTitleBarControl)instance;
            return that.IsLiveGestureActive;
        }

        global::System.Object get_50_EditorRow_Label(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            return that.Label;
        }
		void set_50_EditorRow_Label(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            that.Label = (global::System.String)Value;
        }

        global::System.Object get_51_EditorRow_RowContent(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            return that.RowContent;
        }
		void set_51_EditorRow_RowContent(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            that.RowContent = (global::System.Object)Value;
        }

        global::System.Object get_52_EditorRow_LabelHelp(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            return that.LabelHelp;
        }
		void set_52_EditorRow_LabelHelp(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            that.LabelHelp = (global::System.String)Value;
        }

        global::System.Object get_53_EditorRow_RowAccessory(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            return that.RowAccessory;
        }
		void set_53_EditorRow_RowAccessory(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            that.RowAccessory = (global::System.Object)Value;
        }

        global::System.Object get_54_EditorRow_ShowLabel(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            return that.ShowLabel;
        }
		void set_54_EditorRow_ShowLabel(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            that.ShowLabel = (global::System.Boolean)Value;
        }

        global::System.Object get_55_EditorRow_CanReset(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            return that.CanReset;
        }
		void set_55_EditorRow_CanReset(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.EditorRow)instance;
            that.CanReset = (global::System.Boolean)Value;
        }

        global::System.Object get_56_UnitNumberField_Spec(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.UnitNumberField)instance;
            return that.Spec;
        }
		void set_56_UnitNumberField_Spec(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.UnitNumberField)instance;
            that.Spec = (global::Dalrenor.Core.Ui.UnitFieldSpec)Value;
        }

        global::System.Object get_57_UnitNumberField_Value(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.UnitNumberField)instance;
            return that.Value;
        }
		void set_57_UnitNumberField_Value(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.UnitNumberField)instance;
            that.Value = (global::System.Double)Value;
        }

        global::System.Object get_58_UnitNumberField_IsMixed(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.UnitNumberField)instance;
            return that.IsMixed;
        }
		void set_58_UnitNumberField_IsMixed(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.UnitNumberField)instance;
            that.IsMixed = (global::System.Boolean)Value;
        }

        global::System.Object get_59_UnitNumberField_DiffersFromDefault(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.UnitNumberField)instance;
            return that.DiffersFromDefault;
        }

        global::System.Object get_60_UnitNumberField_HasPendingText(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.UnitNumberField)instance;
            return that.HasPendingText;
        }

        global::System.Object get_61_TextStyleRows_ShownRows(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.TextStyleRows)instance;
            return that.ShownRows;
        }
		void set_61_TextStyleRows_ShownRows(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.TextStyleRows)instance;
            that.ShownRows = (global::Dalrenor.App.Controls.Shared.TextStyleRowKind)Value;
        }

        global::System.Object get_62_TextStyleRows_Value(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.TextStyleRows)instance;
            return that.Value;
        }
		void set_62_TextStyleRows_Value(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.TextStyleRows)instance;
            that.Value = (global::Dalrenor.Core.Models.TextStyle)Value;
        }

        global::System.Object get_63_TextStyleRows_Defaults(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.TextStyleRows)instance;
            return that.Defaults;
        }
		void set_63_TextStyleRows_Defaults(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.TextStyleRows)instance;
            that.Defaults = (global::Dalrenor.Core.Models.TextStyle)Value;
        }

        global::System.Object get_64_InspectorControl_IsLiveEditActive(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.InspectorControl)instance;
            return that.IsLiveEditActive;
        }

        global::System.Object get_65_InspectorControl_PlayheadFrame(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.InspectorControl)instance;
            return that.PlayheadFrame;
        }
		void set_65_InspectorControl_PlayheadFrame(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.InspectorControl)instance;
            that.PlayheadFrame = (global::System.Int32)Value;
        }

        global::System.Object get_66_Motion_Fade(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.UIElement)instance;
            return global::Dalrenor.App.Controls.Shared.Motion.GetFade(that);
        }
		void set_66_Motion_Fade(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Microsoft.UI.Xaml.UIElement)instance;
            global::Dalrenor.App.Controls.Shared.Motion.SetFade(that, (global::Microsoft.UI.Xaml.Duration)Value);
        }

        global::System.Object get_67_AudioTabControl_IsLiveGestureActive(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.AudioTabControl)instance;
            return that.IsLiveGestureActive;
        }

        global::System.Object get_68_CaptionsTabControl_IsLiveGestureActive(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.CaptionsTabControl)instance;
            return that.IsLiveGestureActive;
        }

        global::System.Object get_69_MediaLibraryControl_ChooseExternalMediaHandler(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaLibraryControl)instance;
            return that.ChooseExternalMediaHandler;
        }
		void set_69_MediaLibraryControl_ChooseExternalMediaHandler(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaLibraryControl)instance;
            that.ChooseExternalMediaHandler = (global::System.Func<global::Microsoft.UI.Xaml.XamlRoot, global::System.Collections.Generic.IReadOnlyList<global::Dalrenor.Core.IO.BlockedExternalMedia>, global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<global::System.String>>>)Value;
        }

        global::System.Object get_70_MediaLibraryControl_ConfirmRedirectedExternalMediaHandler(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaLibraryControl)instance;
            return that.ConfirmRedirectedExternalMediaHandler;
        }
		void set_70_MediaLibraryControl_ConfirmRedirectedExternalMediaHandler(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaLibraryControl)instance;
            that.ConfirmRedirectedExternalMediaHandler = (global::System.Func<global::Microsoft.UI.Xaml.XamlRoot, global::System.Collections.Generic.IReadOnlyList<(global::System.String Path, global::System.String Reason)>, global::System.Threading.Tasks.Task<global::System.Boolean>>)Value;
        }

        global::System.Object get_71_MediaLibraryControl_SelectedMediaIds(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaLibraryControl)instance;
            return that.SelectedMediaIds;
        }

        global::System.Object get_72_MediaLibraryControl_WorkspaceMediaItems(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaLibraryControl)instance;
            return that.WorkspaceMediaItems;
        }

        global::System.Object get_73_MediaLibraryControl_IsLiveGestureActive(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaLibraryControl)instance;
            return that.IsLiveGestureActive;
        }

        global::System.Object get_74_MediaRailControl_ActiveTab(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaRailControl)instance;
            return that.ActiveTab;
        }

        global::System.Object get_75_MediaRailControl_IsMediaTabActive(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaRailControl)instance;
            return that.IsMediaTabActive;
        }

        global::System.Object get_76_MediaRailControl_SelectedMediaIds(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaRailControl)instance;
            return that.SelectedMediaIds;
        }

        global::System.Object get_77_MediaRailControl_WorkspaceMediaItems(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaRailControl)instance;
            return that.WorkspaceMediaItems;
        }

        global::System.Object get_78_MediaRailControl_IsLiveGestureActive(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.MediaPanel.MediaRailControl)instance;
            return that.IsLiveGestureActive;
        }

        global::System.Object get_79_GeneratingOverlayControl_Density(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.Density;
        }
		void set_79_GeneratingOverlayControl_Density(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            that.Density = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayDensity)Value;
        }

        global::System.Object get_80_GeneratingOverlayControl_Label(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.Label;
        }
		void set_80_GeneratingOverlayControl_Label(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            that.Label = (global::System.String)Value;
        }

        global::System.Object get_81_GeneratingOverlayControl_StartedAt(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.StartedAt;
        }
		void set_81_GeneratingOverlayControl_StartedAt(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            that.StartedAt = (global::System.Nullable<global::System.DateTimeOffset>)Value;
        }

        global::System.Object get_82_GeneratingOverlayControl_ReferenceBackdrop(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.ReferenceBackdrop;
        }
		void set_82_GeneratingOverlayControl_ReferenceBackdrop(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            that.ReferenceBackdrop = (global::Microsoft.UI.Xaml.Media.ImageSource)Value;
        }

        global::System.Object get_83_GeneratingOverlayControl_IsActive(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.IsActive;
        }
		void set_83_GeneratingOverlayControl_IsActive(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            that.IsActive = (global::System.Boolean)Value;
        }

        global::System.Object get_84_GeneratingOverlayControl_ReduceMotionOverride(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.ReduceMotionOverride;
        }
		void set_84_GeneratingOverlayControl_ReduceMotionOverride(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            that.ReduceMotionOverride = (global::System.Nullable<global::System.Boolean>)Value;
        }

        global::System.Object get_85_GeneratingOverlayControl_OverlayCornerRadius(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.OverlayCornerRadius;
        }
		void set_85_GeneratingOverlayControl_OverlayCornerRadius(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            that.OverlayCornerRadius = (global::Microsoft.UI.Xaml.CornerRadius)Value;
        }

        global::System.Object get_86_GeneratingOverlayControl_EffectiveReduceMotion(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.EffectiveReduceMotion;
        }

        global::System.Object get_87_GeneratingOverlayControl_CurrentProgress(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.CurrentProgress;
        }

        global::System.Object get_88_GeneratingOverlayControl_IsAnimating(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl)instance;
            return that.IsAnimating;
        }

        global::System.Object get_89_PreviewHostControl_IsTransformDragActive(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.PreviewHostControl)instance;
            return that.IsTransformDragActive;
        }

        global::System.Object get_90_PreviewHostControl_ArmedTransformClipId(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.PreviewHostControl)instance;
            return that.ArmedTransformClipId;
        }

        global::System.Object get_91_PreviewHostControl_IsTimelineMonitor(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.PreviewHostControl)instance;
            return that.IsTimelineMonitor;
        }

        global::System.Object get_92_PreviewHostControl_PlayheadFrame(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.PreviewHostControl)instance;
            return that.PlayheadFrame;
        }
		void set_92_PreviewHostControl_PlayheadFrame(global::System.Object instance, global::System.Object Value)
        {
            var that = (global::Dalrenor.App.Controls.PreviewHostControl)instance;
            that.PlayheadFrame = (global::System.Int32)Value;
        }

        global::System.Object get_93_PreviewHostControl_IsPlaying(global::System.Object instance)
        {
            var that = (global::Dalrenor.App.Controls.PreviewHostControl)instance;
            return that.IsPlaying;
        }

        global::System.Object get_94_Expander_Header(global::System.Object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.Header;
        }
    }
}
