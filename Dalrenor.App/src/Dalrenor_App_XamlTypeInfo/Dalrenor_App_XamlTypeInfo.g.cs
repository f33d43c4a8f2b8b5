#pragma warning disable 1591

namespace Dalrenor.App.Dalrenor_App_XamlTypeInfo
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Interop;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Navigation;
    using global::Microsoft.UI.Xaml.Shapes;
    

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];

            switch (typeIndex)
            {
            case 0:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                    xamlUserType.Activator = Activate_0_XamlControlsResources;
                    xamlUserType.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                    xamlUserType.DictionaryAdd = MapAdd_0_XamlControlsResources;
                    xamlUserType.AddMemberName("UseCompactResources");
                    xamlType = xamlUserType;
                }
                break;
            case 1:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 2:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 3:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 4:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_4_CornerRadius;
                    xamlUserType.AddMemberName("TopLeft");
                    xamlUserType.AddMemberName("TopRight");
                    xamlUserType.AddMemberName("BottomRight");
                    xamlUserType.AddMemberName("BottomLeft");
                    xamlType = xamlUserType;
                }
                break;
            case 5:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_5_ValueType;
                    xamlType = xamlUserType;
                }
                break;
            case 6:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 7:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_7_Thickness;
                    xamlUserType.AddMemberName("Left");
                    xamlUserType.AddMemberName("Top");
                    xamlUserType.AddMemberName("Right");
                    xamlUserType.AddMemberName("Bottom");
                    xamlType = xamlUserType;
                }
                break;
            case 8:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 9:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    xamlUserType.Activator = Activate_9_ProgressRing;
                    xamlUserType.StaticInitializer = StaticInitializer_9_ProgressRing;
                    xamlUserType.AddMemberName("IsActive");
                    xamlUserType.AddMemberName("IsIndeterminate");
                    xamlUserType.AddMemberName("Maximum");
                    xamlUserType.AddMemberName("Minimum");
                    xamlUserType.AddMemberName("TemplateSettings");
                    xamlUserType.AddMemberName("Value");
                    xamlType = xamlUserType;
                }
                break;
            case 10:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 11:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    xamlUserType.StaticInitializer = StaticInitializer_11_ProgressRingTemplateSettings;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 12:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 13:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    xamlUserType.Activator = Activate_13_AccountAvatar;
                    xamlUserType.StaticInitializer = StaticInitializer_13_AccountAvatar;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 14:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 15:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 16:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_16_AccountControl;
                    xamlUserType.StaticInitializer = StaticInitializer_16_AccountControl;
                    xamlUserType.AddMemberName("ShowHeading");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 17:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 18:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    xamlUserType.Activator = Activate_18_FluentIcon;
                    xamlUserType.StaticInitializer = StaticInitializer_18_FluentIcon;
                    xamlUserType.AddMemberName("Fill");
                    xamlUserType.AddMemberName("Icon");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 19:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 20:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_20_IconDefinition;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 21:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    xamlUserType.Activator = Activate_21_InfoBar;
                    xamlUserType.StaticInitializer = StaticInitializer_21_InfoBar;
                    xamlUserType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                    xamlUserType.AddMemberName("Content");
                    xamlUserType.AddMemberName("IsClosable");
                    xamlUserType.AddMemberName("IsOpen");
                    xamlUserType.AddMemberName("Severity");
                    xamlUserType.AddMemberName("Title");
                    xamlUserType.AddMemberName("ActionButton");
                    xamlUserType.AddMemberName("CloseButtonCommand");
                    xamlUserType.AddMemberName("CloseButtonCommandParameter");
                    xamlUserType.AddMemberName("CloseButtonStyle");
                    xamlUserType.AddMemberName("ContentTemplate");
                    xamlUserType.AddMemberName("IconSource");
                    xamlUserType.AddMemberName("IsIconVisible");
                    xamlUserType.AddMemberName("Message");
                    xamlUserType.AddMemberName("TemplateSettings");
                    xamlType = xamlUserType;
                }
                break;
            case 22:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_22_InfoBarSeverity;
                    xamlUserType.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                    xamlUserType.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                    xamlUserType.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    xamlUserType.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    xamlType = xamlUserType;
                }
                break;
            case 23:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_23_Enum;
                    xamlType = xamlUserType;
                }
                break;
            case 24:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 25:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 26:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_26_ICommand;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 27:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 28:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 29:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 30:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    xamlUserType.StaticInitializer = StaticInitializer_30_InfoBarTemplateSettings;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 31:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_31_AgentPanelControl;
                    xamlUserType.StaticInitializer = StaticInitializer_31_AgentPanelControl;
                    xamlUserType.AddMemberName("IsChatConfigured");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 32:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_32_SectionHeader;
                    xamlUserType.StaticInitializer = StaticInitializer_32_SectionHeader;
                    xamlUserType.AddMemberName("Title");
                    xamlUserType.AddMemberName("SectionId");
                    xamlUserType.AddMemberName("SectionContent");
                    xamlUserType.AddMemberName("IsExpanded");
                    xamlUserType.AddMemberName("HasToggle");
                    xamlUserType.AddMemberName("IsOn");
                    xamlUserType.AddMemberName("ToggleOnContent");
                    xamlUserType.AddMemberName("ToggleOffContent");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 33:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_33_AiEditControl;
                    xamlUserType.StaticInitializer = StaticInitializer_33_AiEditControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 34:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    xamlUserType.Activator = Activate_34_MenuBar;
                    xamlUserType.StaticInitializer = StaticInitializer_34_MenuBar;
                    xamlUserType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.MenuBar.Items");
                    xamlUserType.AddMemberName("Items");
                    xamlType = xamlUserType;
                }
                break;
            case 35:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_35_IList;
                    xamlUserType.CollectionAdd = VectorAdd_35_IList;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 36:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    xamlUserType.Activator = Activate_36_MenuBarItem;
                    xamlUserType.StaticInitializer = StaticInitializer_36_MenuBarItem;
                    xamlUserType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.MenuBarItem.Items");
                    xamlUserType.AddMemberName("Items");
                    xamlUserType.AddMemberName("Title");
                    xamlType = xamlUserType;
                }
                break;
            case 37:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_37_IList;
                    xamlUserType.CollectionAdd = VectorAdd_37_IList;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 38:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 39:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.MenuFlyoutItem"));
                    xamlUserType.Activator = Activate_39_RadioMenuFlyoutItem;
                    xamlUserType.StaticInitializer = StaticInitializer_39_RadioMenuFlyoutItem;
                    xamlUserType.AddMemberName("GroupName");
                    xamlUserType.AddMemberName("IsChecked");
                    xamlUserType.AddMemberName("AreCheckStatesEnabled");
                    xamlType = xamlUserType;
                }
                break;
            case 40:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 41:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 42:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_42_EditorTitleBarControl;
                    xamlUserType.StaticInitializer = StaticInitializer_42_EditorTitleBarControl;
                    xamlUserType.AddMemberName("DragRegion");
                    xamlUserType.AddMemberName("ProjectTitle");
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 43:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 44:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_44_EmailUpdatesControl;
                    xamlUserType.StaticInitializer = StaticInitializer_44_EmailUpdatesControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 45:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_45_EditorRow;
                    xamlUserType.StaticInitializer = StaticInitializer_45_EditorRow;
                    xamlUserType.AddMemberName("Label");
                    xamlUserType.AddMemberName("LabelHelp");
                    xamlUserType.AddMemberName("RowContent");
                    xamlUserType.AddMemberName("RowAccessory");
                    xamlUserType.AddMemberName("ShowLabel");
                    xamlUserType.AddMemberName("CanReset");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 46:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_46_HighlightOptionsRows;
                    xamlUserType.StaticInitializer = StaticInitializer_46_HighlightOptionsRows;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 47:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_47_ColorWell;
                    xamlUserType.StaticInitializer = StaticInitializer_47_ColorWell;
                    xamlUserType.AddMemberName("Purpose");
                    xamlUserType.AddMemberName("ShowValue");
                    xamlUserType.AddMemberName("ColorValue");
                    xamlUserType.AddMemberName("Hex");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 48:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_48_RGBA;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 49:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_49_UnitNumberField;
                    xamlUserType.StaticInitializer = StaticInitializer_49_UnitNumberField;
                    xamlUserType.AddMemberName("Spec");
                    xamlUserType.AddMemberName("Value");
                    xamlUserType.AddMemberName("IsMixed");
                    xamlUserType.AddMemberName("DiffersFromDefault");
                    xamlUserType.AddMemberName("HasPendingText");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 50:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_50_UnitFieldSpec;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 51:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_51_TextStyleRows;
                    xamlUserType.StaticInitializer = StaticInitializer_51_TextStyleRows;
                    xamlUserType.AddMemberName("ShownRows");
                    xamlUserType.AddMemberName("Value");
                    xamlUserType.AddMemberName("Defaults");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 52:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_52_TextStyleRowKind;
                    xamlUserType.AddEnumValue("None", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.None);
                    xamlUserType.AddEnumValue("Font", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.Font);
                    xamlUserType.AddEnumValue("Traits", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.Traits);
                    xamlUserType.AddEnumValue("Size", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.Size);
                    xamlUserType.AddEnumValue("Alignment", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.Alignment);
                    xamlUserType.AddEnumValue("Color", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.Color);
                    xamlUserType.AddEnumValue("Background", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.Background);
                    xamlUserType.AddEnumValue("Outline", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.Outline);
                    xamlUserType.AddEnumValue("Shadow", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.Shadow);
                    xamlUserType.AddEnumValue("ShadowGeometry", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.ShadowGeometry);
                    xamlUserType.AddEnumValue("All", global::Dalrenor.App.Controls.Shared.TextStyleRowKind.All);
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 53:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_53_TextStyle;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 54:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_54_KeyframeGraphPanel;
                    xamlUserType.StaticInitializer = StaticInitializer_54_KeyframeGraphPanel;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 55:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_55_InspectorControl;
                    xamlUserType.StaticInitializer = StaticInitializer_55_InspectorControl;
                    xamlUserType.AddMemberName("ClipHeaderPadding");
                    xamlUserType.AddMemberName("IsLiveEditActive");
                    xamlUserType.AddMemberName("PlayheadFrame");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 56:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 57:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_57_McpSetupControl;
                    xamlUserType.StaticInitializer = StaticInitializer_57_McpSetupControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 58:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_58_Motion;
                    xamlUserType.AddMemberName("Fade");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 59:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_59_Duration;
                    xamlUserType.AddMemberName("HasTimeSpan");
                    xamlUserType.AddMemberName("TimeSpan");
                    xamlType = xamlUserType;
                }
                break;
            case 60:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_60_AudioTabControl;
                    xamlUserType.StaticInitializer = StaticInitializer_60_AudioTabControl;
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 61:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                    xamlUserType.Activator = Activate_61_DropDownButton;
                    xamlUserType.StaticInitializer = StaticInitializer_61_DropDownButton;
                    xamlType = xamlUserType;
                }
                break;
            case 62:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 63:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_63_CaptionsTabControl;
                    xamlUserType.StaticInitializer = StaticInitializer_63_CaptionsTabControl;
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 64:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_64_MediaLibraryControl;
                    xamlUserType.StaticInitializer = StaticInitializer_64_MediaLibraryControl;
                    xamlUserType.AddMemberName("ChooseExternalMediaHandler");
                    xamlUserType.AddMemberName("ConfirmRedirectedExternalMediaHandler");
                    xamlUserType.AddMemberName("SelectedMediaIds");
                    xamlUserType.AddMemberName("WorkspaceMediaItems");
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 65:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    xamlUserType.StaticInitializer = StaticInitializer_65_Func;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 66:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Delegate"));
                    xamlUserType.StaticInitializer = StaticInitializer_66_MulticastDelegate;
                    xamlType = xamlUserType;
                }
                break;
            case 67:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_67_Delegate;
                    xamlType = xamlUserType;
                }
                break;
            case 68:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    xamlUserType.StaticInitializer = StaticInitializer_68_Func;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 69:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_69_IReadOnlySet;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 70:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_70_IReadOnlyList;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 71:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_71_TranscriptIndexControl;
                    xamlUserType.StaticInitializer = StaticInitializer_71_TranscriptIndexControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 72:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_72_GenerationComposer;
                    xamlUserType.StaticInitializer = StaticInitializer_72_GenerationComposer;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 73:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_73_MediaRailControl;
                    xamlUserType.StaticInitializer = StaticInitializer_73_MediaRailControl;
                    xamlUserType.AddMemberName("ActiveTab");
                    xamlUserType.AddMemberName("IsMediaTabActive");
                    xamlUserType.AddMemberName("SelectedMediaIds");
                    xamlUserType.AddMemberName("WorkspaceMediaItems");
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 74:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    xamlUserType.Activator = Activate_74_GeneratingOverlayControl;
                    xamlUserType.StaticInitializer = StaticInitializer_74_GeneratingOverlayControl;
                    xamlUserType.AddMemberName("Density");
                    xamlUserType.AddMemberName("Label");
                    xamlUserType.AddMemberName("StartedAt");
                    xamlUserType.AddMemberName("ReferenceBackdrop");
                    xamlUserType.AddMemberName("IsActive");
                    xamlUserType.AddMemberName("ReduceMotionOverride");
                    xamlUserType.AddMemberName("OverlayCornerRadius");
                    xamlUserType.AddMemberName("EffectiveReduceMotion");
                    xamlUserType.AddMemberName("CurrentProgress");
                    xamlUserType.AddMemberName("IsAnimating");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 75:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_75_GeneratingOverlayDensity;
                    xamlUserType.AddEnumValue("GridTile", global::Dalrenor.App.Controls.Shared.GeneratingOverlayDensity.GridTile);
                    xamlUserType.AddEnumValue("CompactListThumb", global::Dalrenor.App.Controls.Shared.GeneratingOverlayDensity.CompactListThumb);
                    xamlUserType.AddEnumValue("TimelineClip", global::Dalrenor.App.Controls.Shared.GeneratingOverlayDensity.TimelineClip);
                    xamlUserType.AddEnumValue("Preview", global::Dalrenor.App.Controls.Shared.GeneratingOverlayDensity.Preview);
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 76:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.SetBoxedType(GetXamlTypeByName("System.DateTimeOffset"));
                    xamlUserType.BoxInstance = xamlUserType.BoxType<global::System.DateTimeOffset>;
                    xamlUserType.StaticInitializer = StaticInitializer_76_Nullable;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 77:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_77_DateTimeOffset;
                    xamlType = xamlUserType;
                }
                break;
            case 78:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 79:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.SetBoxedType(GetXamlTypeByName("Boolean"));
                    xamlUserType.BoxInstance = xamlUserType.BoxType<bool>;
                    xamlUserType.StaticInitializer = StaticInitializer_79_Nullable;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 80:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_80_PreviewHostControl;
                    xamlUserType.StaticInitializer = StaticInitializer_80_PreviewHostControl;
                    xamlUserType.AddMemberName("IsTransformDragActive");
                    xamlUserType.AddMemberName("ArmedTransformClipId");
                    xamlUserType.AddMemberName("IsTimelineMonitor");
                    xamlUserType.AddMemberName("PlayheadFrame");
                    xamlUserType.AddMemberName("IsPlaying");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 81:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_81_UpdateProgressControl;
                    xamlUserType.StaticInitializer = StaticInitializer_81_UpdateProgressControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 82:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    xamlUserType.Activator = Activate_82_Expander;
                    xamlUserType.StaticInitializer = StaticInitializer_82_Expander;
                    xamlUserType.AddMemberName("Header");
                    xamlUserType.AddMemberName("ExpandDirection");
                    xamlUserType.AddMemberName("HeaderTemplate");
                    xamlUserType.AddMemberName("HeaderTemplateSelector");
                    xamlUserType.AddMemberName("IsExpanded");
                    xamlUserType.AddMemberName("TemplateSettings");
                    xamlType = xamlUserType;
                }
                break;
            case 83:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_83_ExpandDirection;
                    xamlUserType.AddEnumValue("Down", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                    xamlUserType.AddEnumValue("Up", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                    xamlType = xamlUserType;
                }
                break;
            case 84:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 85:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    xamlUserType.StaticInitializer = StaticInitializer_85_ExpanderTemplateSettings;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 86:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_86_SkillsControl;
                    xamlUserType.StaticInitializer = StaticInitializer_86_SkillsControl;
                    xamlUserType.AddMemberName("HasUnsavedWork");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 87:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_87_SettingsControl;
                    xamlUserType.StaticInitializer = StaticInitializer_87_SettingsControl;
                    xamlUserType.AddMemberName("InitialTab");
                    xamlUserType.AddMemberName("HasUnsavedWork");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 88:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_88_TimelineControl;
                    xamlUserType.StaticInitializer = StaticInitializer_88_TimelineControl;
                    xamlUserType.AddMemberName("SelectedTransition");
                    xamlUserType.AddMemberName("SelectedTransitionExpandLinks");
                    xamlUserType.AddMemberName("IsPlaying");
                    xamlUserType.AddMemberName("BeatStore");
                    xamlUserType.AddMemberName("PlayheadFrame");
                    xamlUserType.AddMemberName("LanesHeight");
                    xamlUserType.AddMemberName("ViewportWidth");
                    xamlUserType.AddMemberName("MinPixelsPerFrame");
                    xamlUserType.AddMemberName("PixelsPerFrame");
                    xamlUserType.AddMemberName("SelectedClipId");
                    xamlUserType.AddMemberName("SelectedClipIds");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 89:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.SetBoxedType(GetXamlTypeByName("Dalrenor.Core.Editing.TransitionBlockRef"));
                    xamlUserType.BoxInstance = xamlUserType.BoxType<global::Dalrenor.Core.Editing.TransitionBlockRef>;
                    xamlUserType.StaticInitializer = StaticInitializer_89_Nullable;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 90:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_90_TransitionBlockRef;
                    xamlType = xamlUserType;
                }
                break;
            case 91:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_91_BeatStore;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 92:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_92_AudioLevelMeterControl;
                    xamlUserType.StaticInitializer = StaticInitializer_92_AudioLevelMeterControl;
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 93:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_93_TimelineHeaderBarControl;
                    xamlUserType.StaticInitializer = StaticInitializer_93_TimelineHeaderBarControl;
                    xamlUserType.AddMemberName("IsApplyingSliderZoom");
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 94:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    xamlUserType.Activator = Activate_94_MainPage;
                    xamlUserType.StaticInitializer = StaticInitializer_94_MainPage;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 95:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 96:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    xamlUserType.Activator = Activate_96_MainWindow;
                    xamlUserType.StaticInitializer = StaticInitializer_96_MainWindow;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 97:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 98:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_98_Color;
                    xamlUserType.AddMemberName("A");
                    xamlUserType.AddMemberName("R");
                    xamlUserType.AddMemberName("G");
                    xamlUserType.AddMemberName("B");
                    xamlType = xamlUserType;
                }
                break;
            case 99:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_99_Byte;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 100:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_100_GridLength;
                    xamlUserType.AddMemberName("Value");
                    xamlUserType.AddMemberName("GridUnitType");
                    xamlUserType.AddMemberName("IsAbsolute");
                    xamlUserType.AddMemberName("IsAuto");
                    xamlUserType.AddMemberName("IsStar");
                    xamlType = xamlUserType;
                }
                break;
            case 101:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_101_GridUnitType;
                    xamlUserType.AddEnumValue("Auto", global::Microsoft.UI.Xaml.GridUnitType.Auto);
                    xamlUserType.AddEnumValue("Pixel", global::Microsoft.UI.Xaml.GridUnitType.Pixel);
                    xamlUserType.AddEnumValue("Star", global::Microsoft.UI.Xaml.GridUnitType.Star);
                    xamlType = xamlUserType;
                }
                break;
            case 102:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_102_TimeSpan;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 103:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_103_WindowPopout;
                    xamlUserType.AddMemberName("KeepInWindow");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 104:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 105:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    xamlUserType.Activator = Activate_105_MenuGlyph;
                    xamlUserType.StaticInitializer = StaticInitializer_105_MenuGlyph;
                    xamlUserType.AddMemberName("Foreground");
                    xamlUserType.AddMemberName("Kind");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 106:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_106_MenuGlyphKind;
                    xamlUserType.AddEnumValue("Check", global::Dalrenor.App.Controls.Shared.MenuGlyphKind.Check);
                    xamlUserType.AddEnumValue("Dot", global::Dalrenor.App.Controls.Shared.MenuGlyphKind.Dot);
                    xamlUserType.AddEnumValue("ChevronRight", global::Dalrenor.App.Controls.Shared.MenuGlyphKind.ChevronRight);
                    xamlUserType.AddEnumValue("ChevronDown", global::Dalrenor.App.Controls.Shared.MenuGlyphKind.ChevronDown);
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 107:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 108:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 109:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 110:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    xamlUserType.Activator = Activate_110_GridResizeThumb;
                    xamlUserType.StaticInitializer = StaticInitializer_110_GridResizeThumb;
                    xamlUserType.AddMemberName("MinSize");
                    xamlUserType.AddMemberName("MaxSize");
                    xamlUserType.AddMemberName("Orientation");
                    xamlUserType.AddMemberName("Invert");
                    xamlUserType.AddMemberName("TargetColumn");
                    xamlUserType.AddMemberName("TargetRow");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 111:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 112:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 113:
                {
                    var xamlSystemBaseType = new XamlSystemBaseType(typeName,userType);
                    xamlType = xamlSystemBaseType;
                }
                break;
            case 114:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    xamlUserType.Activator = Activate_114_EditorPage;
                    xamlUserType.StaticInitializer = StaticInitializer_114_EditorPage;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 115:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    xamlUserType.Activator = Activate_115_HomePage;
                    xamlUserType.StaticInitializer = StaticInitializer_115_HomePage;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 116:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    xamlUserType.Activator = Activate_116_TreeViewNode;
                    xamlUserType.StaticInitializer = StaticInitializer_116_TreeViewNode;
                    xamlUserType.AddMemberName("Children");
                    xamlUserType.AddMemberName("Content");
                    xamlUserType.AddMemberName("Depth");
                    xamlUserType.AddMemberName("HasChildren");
                    xamlUserType.AddMemberName("HasUnrealizedChildren");
                    xamlUserType.AddMemberName("IsExpanded");
                    xamlUserType.AddMemberName("Parent");
                    xamlUserType.SetIsBindable();
                    xamlType = xamlUserType;
                }
                break;
            case 117:
                {
                    var xamlUserType = new XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_117_IList;
                    xamlUserType.CollectionAdd = VectorAdd_117_IList;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            }
            return xamlType;
        }
    }
}
#pragma warning restore 1591
