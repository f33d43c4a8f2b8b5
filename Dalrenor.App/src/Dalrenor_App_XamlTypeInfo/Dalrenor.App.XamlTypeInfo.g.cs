namespace Dalrenor.App.Dalrenor_App_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType xamlType = null;
            global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType xamlUserType;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];

            switch (typeIndex)
            {
            case 0:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                    xamlUserType.Activator = Activate_0_XamlControlsResources;
                    xamlUserType.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                    xamlUserType.DictionaryAdd = MapAdd_0_XamlControlsResources;
                    xamlUserType.AddMemberName("UseCompactResources");
                    xamlType = xamlUserType;
                }
                break;
            case 1:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 2:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 3:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 4:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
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
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_5_ValueType;
                    xamlType = xamlUserType;
                }
                break;
            case 6:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 7:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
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
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 9:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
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
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 11:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    xamlUserType.StaticInitializer = StaticInitializer_11_ProgressRingTemplateSettings;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 12:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 13:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    xamlUserType.Activator = Activate_13_AccountAvatar;
                    xamlUserType.StaticInitializer = StaticInitializer_13_AccountAvatar;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 14:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 15:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 16:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_16_AccountControl;
                    xamlUserType.StaticInitializer = StaticInitializer_16_AccountControl;
                    xamlUserType.AddMemberName("ShowHeading");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 17:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 18:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    xamlUserType.Activator = Activate_18_InfoBar;
                    xamlUserType.StaticInitializer = StaticInitializer_18_InfoBar;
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
            case 19:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_19_InfoBarSeverity;
                    xamlUserType.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                    xamlUserType.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                    xamlUserType.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    xamlUserType.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    xamlType = xamlUserType;
                }
                break;
            case 20:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_20_Enum;
                    xamlType = xamlUserType;
                }
                break;
            case 21:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 22:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 23:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_23_ICommand;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 24:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 25:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 26:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 27:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    xamlUserType.StaticInitializer = StaticInitializer_27_InfoBarTemplateSettings;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 28:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    xamlUserType.Activator = Activate_28_FluentIcon;
                    xamlUserType.StaticInitializer = StaticInitializer_28_FluentIcon;
                    xamlUserType.AddMemberName("Fill");
                    xamlUserType.AddMemberName("Icon");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 29:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 30:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_30_IconDefinition;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 31:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_31_AgentPanelControl;
                    xamlUserType.StaticInitializer = StaticInitializer_31_AgentPanelControl;
                    xamlUserType.AddMemberName("IsChatConfigured");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 32:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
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
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_33_AiEditControl;
                    xamlUserType.StaticInitializer = StaticInitializer_33_AiEditControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 34:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    xamlUserType.Activator = Activate_34_MenuBar;
                    xamlUserType.StaticInitializer = StaticInitializer_34_MenuBar;
                    xamlUserType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.MenuBar.Items");
                    xamlUserType.AddMemberName("Items");
                    xamlType = xamlUserType;
                }
                break;
            case 35:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_35_IList;
                    xamlUserType.CollectionAdd = VectorAdd_35_IList;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 36:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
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
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_37_IList;
                    xamlUserType.CollectionAdd = VectorAdd_37_IList;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 38:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 39:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.MenuFlyoutItem"));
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
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 41:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 42:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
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
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 44:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_44_EmailUpdatesControl;
                    xamlUserType.StaticInitializer = StaticInitializer_44_EmailUpdatesControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 45:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_45_EditorRow;
                    xamlUserType.StaticInitializer = StaticInitializer_45_EditorRow;
                    xamlUserType.AddMemberName("Label");
                    xamlUserType.AddMemberName("RowContent");
                    xamlUserType.AddMemberName("LabelHelp");
                    xamlUserType.AddMemberName("RowAccessory");
                    xamlUserType.AddMemberName("ShowLabel");
                    xamlUserType.AddMemberName("CanReset");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 46:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_46_UnitNumberField;
                    xamlUserType.StaticInitializer = StaticInitializer_46_UnitNumberField;
                    xamlUserType.AddMemberName("Spec");
                    xamlUserType.AddMemberName("Value");
                    xamlUserType.AddMemberName("IsMixed");
                    xamlUserType.AddMemberName("DiffersFromDefault");
                    xamlUserType.AddMemberName("HasPendingText");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 47:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_47_UnitFieldSpec;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 48:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_48_TextStyleRows;
                    xamlUserType.StaticInitializer = StaticInitializer_48_TextStyleRows;
                    xamlUserType.AddMemberName("ShownRows");
                    xamlUserType.AddMemberName("Value");
                    xamlUserType.AddMemberName("Defaults");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 49:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_49_TextStyleRowKind;
                    xamlUserType.AddEnumValue("None", Dalrenor.App.Controls.Shared.TextStyleRowKind.None);
                    xamlUserType.AddEnumValue("Font", Dalrenor.App.Controls.Shared.TextStyleRowKind.Font);
                    xamlUserType.AddEnumValue("Traits", Dalrenor.App.Controls.Shared.TextStyleRowKind.Traits);
                    xamlUserType.AddEnumValue("Size", Dalrenor.App.Controls.Shared.TextStyleRowKind.Size);
                    xamlUserType.AddEnumValue("Alignment", Dalrenor.App.Controls.Shared.TextStyleRowKind.Alignment);
                    xamlUserType.AddEnumValue("Color", Dalrenor.App.Controls.Shared.TextStyleRowKind.Color);
                    xamlUserType.AddEnumValue("Background", Dalrenor.App.Controls.Shared.TextStyleRowKind.Background);
                    xamlUserType.AddEnumValue("Outline", Dalrenor.App.Controls.Shared.TextStyleRowKind.Outline);
                    xamlUserType.AddEnumValue("Shadow", Dalrenor.App.Controls.Shared.TextStyleRowKind.Shadow);
                    xamlUserType.AddEnumValue("ShadowGeometry", Dalrenor.App.Controls.Shared.TextStyleRowKind.ShadowGeometry);
                    xamlUserType.AddEnumValue("All", Dalrenor.App.Controls.Shared.TextStyleRowKind.All);
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 50:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_50_TextStyle;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 51:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_51_KeyframeGraphPanel;
                    xamlUserType.StaticInitializer = StaticInitializer_51_KeyframeGraphPanel;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 52:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_52_InspectorControl;
                    xamlUserType.StaticInitializer = StaticInitializer_52_InspectorControl;
                    xamlUserType.AddMemberName("IsLiveEditActive");
                    xamlUserType.AddMemberName("PlayheadFrame");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 53:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 54:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_54_McpSetupControl;
                    xamlUserType.StaticInitializer = StaticInitializer_54_McpSetupControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 55:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_55_Motion;
                    xamlUserType.AddMemberName("Fade");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 56:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_56_Duration;
                    xamlUserType.AddMemberName("HasTimeSpan");
                    xamlUserType.AddMemberName("TimeSpan");
                    xamlType = xamlUserType;
                }
                break;
            case 57:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_57_AudioTabControl;
                    xamlUserType.StaticInitializer = StaticInitializer_57_AudioTabControl;
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 58:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                    xamlUserType.Activator = Activate_58_DropDownButton;
                    xamlUserType.StaticInitializer = StaticInitializer_58_DropDownButton;
                    xamlType = xamlUserType;
                }
                break;
            case 59:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 60:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_60_CaptionsTabControl;
                    xamlUserType.StaticInitializer = StaticInitializer_60_CaptionsTabControl;
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 61:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_61_MediaLibraryControl;
                    xamlUserType.StaticInitializer = StaticInitializer_61_MediaLibraryControl;
                    xamlUserType.AddMemberName("ChooseExternalMediaHandler");
                    xamlUserType.AddMemberName("ConfirmRedirectedExternalMediaHandler");
                    xamlUserType.AddMemberName("SelectedMediaIds");
                    xamlUserType.AddMemberName("WorkspaceMediaItems");
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 62:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    xamlUserType.StaticInitializer = StaticInitializer_62_Func;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 63:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Delegate"));
                    xamlUserType.StaticInitializer = StaticInitializer_63_MulticastDelegate;
                    xamlType = xamlUserType;
                }
                break;
            case 64:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_64_Delegate;
                    xamlType = xamlUserType;
                }
                break;
            case 65:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                    xamlUserType.StaticInitializer = StaticInitializer_65_Func;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 66:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_66_IReadOnlySet;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 67:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_67_IReadOnlyList;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 68:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_68_TranscriptIndexControl;
                    xamlUserType.StaticInitializer = StaticInitializer_68_TranscriptIndexControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 69:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_69_GenerationComposer;
                    xamlUserType.StaticInitializer = StaticInitializer_69_GenerationComposer;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 70:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_70_MediaRailControl;
                    xamlUserType.StaticInitializer = StaticInitializer_70_MediaRailControl;
                    xamlUserType.AddMemberName("ActiveTab");
                    xamlUserType.AddMemberName("IsMediaTabActive");
                    xamlUserType.AddMemberName("SelectedMediaIds");
                    xamlUserType.AddMemberName("WorkspaceMediaItems");
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 71:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    xamlUserType.Activator = Activate_71_GeneratingOverlayControl;
                    xamlUserType.StaticInitializer = StaticInitializer_71_GeneratingOverlayControl;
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
            case 72:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_72_GeneratingOverlayDensity;
                    xamlUserType.AddEnumValue("GridTile", Dalrenor.App.Controls.Shared.GeneratingOverlayDensity.GridTile);
                    xamlUserType.AddEnumValue("CompactListThumb", Dalrenor.App.Controls.Shared.GeneratingOverlayDensity.CompactListThumb);
                    xamlUserType.AddEnumValue("TimelineClip", Dalrenor.App.Controls.Shared.GeneratingOverlayDensity.TimelineClip);
                    xamlUserType.AddEnumValue("Preview", Dalrenor.App.Controls.Shared.GeneratingOverlayDensity.Preview);
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 73:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.SetBoxedType(GetXamlTypeByName("System.DateTimeOffset"));
                    xamlUserType.BoxInstance = xamlUserType.BoxType<global::System.DateTimeOffset>;
                    xamlUserType.StaticInitializer = StaticInitializer_73_Nullable;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 74:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_74_DateTimeOffset;
                    xamlType = xamlUserType;
                }
                break;
            case 75:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 76:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.SetBoxedType(GetXamlTypeByName("Boolean"));
                    xamlUserType.BoxInstance = xamlUserType.BoxType<bool>;
                    xamlUserType.StaticInitializer = StaticInitializer_76_Nullable;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 77:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_77_PreviewHostControl;
                    xamlUserType.StaticInitializer = StaticInitializer_77_PreviewHostControl;
                    xamlUserType.AddMemberName("IsTransformDragActive");
                    xamlUserType.AddMemberName("ArmedTransformClipId");
                    xamlUserType.AddMemberName("IsTimelineMonitor");
                    xamlUserType.AddMemberName("PlayheadFrame");
                    xamlUserType.AddMemberName("IsPlaying");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 78:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_78_UpdateProgressControl;
                    xamlUserType.StaticInitializer = StaticInitializer_78_UpdateProgressControl;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 79:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    xamlUserType.Activator = Activate_79_Expander;
                    xamlUserType.StaticInitializer = StaticInitializer_79_Expander;
                    xamlUserType.AddMemberName("Header");
                    xamlUserType.AddMemberName("ExpandDirection");
                    xamlUserType.AddMemberName("HeaderTemplate");
                    xamlUserType.AddMemberName("HeaderTemplateSelector");
                    xamlUserType.AddMemberName("IsExpanded");
                    xamlUserType.AddMemberName("TemplateSettings");
                    xamlType = xamlUserType;
                }
                break;
            case 80:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_80_ExpandDirection;
                    xamlUserType.AddEnumValue("Down", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                    xamlUserType.AddEnumValue("Up", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                    xamlType = xamlUserType;
                }
                break;
            case 81:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 82:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    xamlUserType.StaticInitializer = StaticInitializer_82_ExpanderTemplateSettings;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 83:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_83_SkillsControl;
                    xamlUserType.StaticInitializer = StaticInitializer_83_SkillsControl;
                    xamlUserType.AddMemberName("HasUnsavedWork");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 84:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_84_SettingsControl;
                    xamlUserType.StaticInitializer = StaticInitializer_84_SettingsControl;
                    xamlUserType.AddMemberName("InitialTab");
                    xamlUserType.AddMemberName("HasUnsavedWork");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 85:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_85_TimelineControl;
                    xamlUserType.StaticInitializer = StaticInitializer_85_TimelineControl;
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
            case 86:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.SetBoxedType(GetXamlTypeByName("Dalrenor.Core.Editing.TransitionBlockRef"));
                    xamlUserType.BoxInstance = xamlUserType.BoxType<global::Dalrenor.Core.Editing.TransitionBlockRef>;
                    xamlUserType.StaticInitializer = StaticInitializer_86_Nullable;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 87:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_87_TransitionBlockRef;
                    xamlType = xamlUserType;
                }
                break;
            case 88:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_88_BeatStore;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 89:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_89_AudioLevelMeterControl;
                    xamlUserType.StaticInitializer = StaticInitializer_89_AudioLevelMeterControl;
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 90:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    xamlUserType.Activator = Activate_90_TimelineHeaderBarControl;
                    xamlUserType.StaticInitializer = StaticInitializer_90_TimelineHeaderBarControl;
                    xamlUserType.AddMemberName("IsApplyingSliderZoom");
                    xamlUserType.AddMemberName("IsLiveGestureActive");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 91:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    xamlUserType.Activator = Activate_91_MainPage;
                    xamlUserType.StaticInitializer = StaticInitializer_91_MainPage;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 92:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 93:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    xamlUserType.Activator = Activate_93_MainWindow;
                    xamlUserType.StaticInitializer = StaticInitializer_93_MainWindow;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 94:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 95:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_95_Color;
                    xamlUserType.AddMemberName("A");
                    xamlUserType.AddMemberName("R");
                    xamlUserType.AddMemberName("G");
                    xamlUserType.AddMemberName("B");
                    xamlType = xamlUserType;
                }
                break;
            case 96:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_96_Byte;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 97:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_97_GridLength;
                    xamlUserType.AddMemberName("Value");
                    xamlUserType.AddMemberName("GridUnitType");
                    xamlUserType.AddMemberName("IsAbsolute");
                    xamlUserType.AddMemberName("IsAuto");
                    xamlUserType.AddMemberName("IsStar");
                    xamlType = xamlUserType;
                }
                break;
            case 98:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_98_GridUnitType;
                    xamlUserType.AddEnumValue("Auto", global::Microsoft.UI.Xaml.GridUnitType.Auto);
                    xamlUserType.AddEnumValue("Pixel", global::Microsoft.UI.Xaml.GridUnitType.Pixel);
                    xamlUserType.AddEnumValue("Star", global::Microsoft.UI.Xaml.GridUnitType.Star);
                    xamlType = xamlUserType;
                }
                break;
            case 99:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    xamlUserType.StaticInitializer = StaticInitializer_99_TimeSpan;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            case 100:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    xamlUserType.StaticInitializer = StaticInitializer_100_WindowPopout;
                    xamlUserType.AddMemberName("KeepInWindow");
                    xamlUserType.AddMemberName("ConstrainContextMenu");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 101:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 102:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    xamlUserType.Activator = Activate_102_MenuGlyph;
                    xamlUserType.StaticInitializer = StaticInitializer_102_MenuGlyph;
                    xamlUserType.AddMemberName("Foreground");
                    xamlUserType.AddMemberName("Kind");
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 103:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    xamlUserType.StaticInitializer = StaticInitializer_103_MenuGlyphKind;
                    xamlUserType.AddEnumValue("Check", Dalrenor.App.Controls.Shared.MenuGlyphKind.Check);
                    xamlUserType.AddEnumValue("Dot", Dalrenor.App.Controls.Shared.MenuGlyphKind.Dot);
                    xamlUserType.AddEnumValue("ChevronRight", Dalrenor.App.Controls.Shared.MenuGlyphKind.ChevronRight);
                    xamlUserType.AddEnumValue("ChevronDown", Dalrenor.App.Controls.Shared.MenuGlyphKind.ChevronDown);
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 104:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 105:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 106:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 107:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    xamlUserType.Activator = Activate_107_GridResizeThumb;
                    xamlUserType.StaticInitializer = StaticInitializer_107_GridResizeThumb;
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
            case 108:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 109:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 110:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 111:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    xamlUserType.Activator = Activate_111_EditorPage;
                    xamlUserType.StaticInitializer = StaticInitializer_111_EditorPage;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 112:
                {
                    xamlType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                }
                break;
            case 113:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    xamlUserType.Activator = Activate_113_HomePage;
                    xamlUserType.StaticInitializer = StaticInitializer_113_HomePage;
                    xamlUserType.SetIsLocalType();
                    xamlType = xamlUserType;
                }
                break;
            case 114:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    xamlUserType.Activator = Activate_114_TreeViewNode;
                    xamlUserType.StaticInitializer = StaticInitializer_114_TreeViewNode;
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
            case 115:
                {
                    xamlUserType = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                    xamlUserType.StaticInitializer = StaticInitializer_115_IList;
                    xamlUserType.CollectionAdd = VectorAdd_115_IList;
                    xamlUserType.SetIsReturnTypeStub();
                    xamlType = xamlUserType;
                }
                break;
            }
            return xamlType;
        }
    }
}
