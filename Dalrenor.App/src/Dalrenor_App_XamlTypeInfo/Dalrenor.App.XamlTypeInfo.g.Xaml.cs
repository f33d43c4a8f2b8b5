/*
 * Resolves XAML type names and CLR types to IXamlType metadata, and long member names to
 * IXamlMember, caching every non-null result. A type lookup first checks its cache under a lock.
 * On a miss it finds the type's position in two parallel tables, which InitTypeTables fills
 * lazily, and passes that index to CreateXamlType. It falls back to the other metadata providers
 * when nothing matched locally or when the local match is a return-type stub that is not a local
 * type. The number N in each Activate_N_ and StaticInitializer_N_ method is the same table index.
 * Both type caches share one lock object, while member lookups lock their own dictionary.
 */
namespace Dalrenor.App.Dalrenor_App_XamlTypeInfo {

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        /// <summary>
        /// Type names as markup spells them, in step with _typeTable, so entry i here names the
        /// type held at _typeTable[i]. Primitives use short names such as "Boolean" and "String",
        /// and generic types use backtick arity notation, so a lookup by name must use exactly
        /// these spellings. The field stays null until InitTypeTables runs on the first index
        /// lookup.
        /// </summary>
        private string[] _typeNameTable;
        /// <summary>
        /// CLR types in the same order as _typeNameTable. The index the two arrays share is what
        /// CreateXamlType receives and what the number in each Activate_N_ and StaticInitializer_N_
        /// method name refers to.
        /// </summary>
        private global::System.Type[] _typeTable;
        /// <summary>
        /// Providers consulted through CheckOtherMetadataProvidersForType and
        /// CheckOtherMetadataProvidersForName when the local tables give no match, or give only a
        /// non-local return-type stub.
        /// </summary>
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;
        /// <summary>
        /// Cache keyed by each resolved type's FullName. It is written only together with
        /// _xamlTypeCacheByType, under the lock taken on that other dictionary rather than on
        /// itself, so both type caches change under one monitor.
        /// </summary>
        private global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName;
        /// <summary>
        /// Cache keyed by each resolved type's UnderlyingType. This instance is also the lock
        /// object for both type lookup methods, so it must be non-null before the first call,
        /// because locking a null reference throws ArgumentNullException.
        /// </summary>
        private global::System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType;
        /// <summary>
        /// Cache of resolved members keyed by the long member name exactly as the caller passed it.
        /// It is guarded by a lock on itself, separate from the type caches.
        /// </summary>
        private global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember> _xamlMembers;

        /// <summary>
        /// Resolves a CLR type to its XAML metadata and returns null when neither the local tables
        /// nor any other provider knows it.
        /// </summary>
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(
            global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            // The check, create and insert steps all run under one lock, and GetXamlTypeByName
            // takes the same lock, so concurrent misses cannot both create a result and Add the
            // same key.
            lock( _xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    // A cache hit returns before any table scan, so InitTypeTables runs only when
                    // a miss reaches the index lookup.
                    return xamlType;
                }
                // Matching is exact Type equality, so a subclass of a listed type gets -1 here
                // rather than its base class's entry; the first call also fills both tables.
                int typeIndex = LookupTypeIndexByType( type);
                if( typeIndex != -1)
                {
                    // CreateXamlType receives the table index, not the Type, so the index must
                    // point at this type's entry in both arrays.
                    xamlType = CreateXamlType(typeIndex);
                }
                // The as cast yields null for any IXamlType that is not a XamlUserType. For a
                // non-null local result, that skips the stub test below and with it the fallback.
                global::Microsoft.UI.Xaml.Markup.XamlUserType xamlUserType = xamlType as global::Microsoft.UI.Xaml.Markup.XamlUserType;
                // Other providers are asked in two cases: nothing matched locally, or the local
                // match is a return-type stub whose IsLocalType is false. A non-stub local match,
                // or a stub that is a local type, is kept without asking.
                if(xamlType is null || (xamlUserType is not null && xamlUserType.IsReturnTypeStub && !xamlUserType.IsLocalType))
                {
                    // The original Type is passed on, not the stub, so the other providers search
                    // by the same key the caller used.
                    global::Microsoft.UI.Xaml.Markup.IXamlType otherProviderXamlType = CheckOtherMetadataProvidersForType( type);

                    if( otherProviderXamlType is not null)
                    {
                        // A fallback result replaces a local stub only when it is constructible.
                        // Traced cases: local null with a non-constructible fallback gives the
                        // fallback; a local stub with a non-constructible fallback keeps the stub;
                        // a local stub with a constructible fallback gives the fallback.
                        if(otherProviderXamlType.IsConstructible || xamlType is null)
                        {
                            xamlType = otherProviderXamlType;
                        }
                    }
                }
                // A null result is not cached, so every later request for an unknown type repeats
                // the table scan and the provider queries.
                if (xamlType is not null)
                {
                    // Both cache keys come from the result itself rather than from the argument. A
                    // type found by its CLR type can afterwards be found by its FullName as well,
                    // and a fallback result is filed under whatever FullName and UnderlyingType
                    // that provider reports. Dictionary.Add throws ArgumentException when a key is
                    // already present.
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        /// <summary>
        /// Resolves a markup type name to its metadata by the same steps as GetXamlTypeByType:
        /// cache, local table, then other providers, with the same stub and constructibility rules.
        /// </summary>
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(
            string typeName)
        {
            // A null or empty name returns null at once, without taking the lock, scanning the
            // table or asking other providers.
            if( string.IsNullOrEmpty( typeName))
            {
                return null;
            }

            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            // This locks the type-keyed dictionary, not the name-keyed one, so this method and
            // GetXamlTypeByType serialize against each other on one object.
            lock( _xamlTypeCacheByType)
            {
                // The dictionary uses its default string comparer, which is ordinal and
                // case-sensitive, matching how the table scan below compares names.
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
                // A name must match a table entry exactly under ordinal comparison: "Boolean"
                // gives index 3, while "System.Boolean" or "boolean" give -1 and fall through to
                // the other providers.
                int typeIndex = LookupTypeIndexByName( typeName);
                if( typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                global::Microsoft.UI.Xaml.Markup.XamlUserType xamlUserType = xamlType as global::Microsoft.UI.Xaml.Markup.XamlUserType;
                if(xamlType is null || (xamlUserType is not null && xamlUserType.IsReturnTypeStub && !xamlUserType.IsLocalType))
                {
                    global::Microsoft.UI.Xaml.Markup.IXamlType otherProviderXamlType = CheckOtherMetadataProvidersForName( typeName);

                    if( otherProviderXamlType is not null)
                    {
                        if(otherProviderXamlType.IsConstructible || xamlType is null)
                        {
                            xamlType = otherProviderXamlType;
                        }
                    }
                }
                if (xamlType is not null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        /// <summary>
        /// Resolves a member by its long name, building it through CreateXamlMember on the first
        /// request and serving it from _xamlMembers afterwards.
        /// </summary>
        public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            // A null or empty name returns null without locking or calling CreateXamlMember.
            if(string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }
            
            global::Microsoft.UI.Xaml.Markup.IXamlMember xamlMember;
            // This lock differs from the one the type lookups take, so member resolution and type
            // resolution do not wait on each other at this point.
            lock(_xamlMembers)
            {
                if(_xamlMembers.TryGetValue( longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                // Creation happens inside the lock, so concurrent first requests for one name
                // yield a single cached member.
                xamlMember = CreateXamlMember(longMemberName);
                // A null result is returned but not stored, so an unknown name reaches
                // CreateXamlMember again on every call.
                if(xamlMember is not null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }
            return xamlMember;
        }        

        /// <summary>
        /// Fills both lookup arrays with 116 entries each, in the same order. The index lookups
        /// call it whenever their array is null, and when reached from GetXamlTypeByType or
        /// GetXamlTypeByName it runs under their lock. A new entry must take the same index in both
        /// arrays. Inserting one in the middle shifts every later index, and with it the numbers
        /// that the Activate_N_ and StaticInitializer_N_ method names refer to.
        /// </summary>
        private void InitTypeTables()
        {
            // The length 116 bounds both lookup loops. An entry added past it throws
            // IndexOutOfRangeException, so this size and the one for _typeTable must grow with the
            // list.
            _typeNameTable = new string[116];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            // Primitive types are listed by short name, so markup asks for "Object" rather than
            // "System.Object". The matching slot in _typeTable holds the System type itself.
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "Microsoft.UI.Xaml.CornerRadius";
            _typeNameTable[5] = "System.ValueType";
            _typeNameTable[6] = "Double";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Thickness";
            _typeNameTable[8] = "Microsoft.UI.Xaml.Controls.Button";
            _typeNameTable[9] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[10] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[11] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[12] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[13] = "Dalrenor.App.Controls.Shared.AccountAvatar";
            _typeNameTable[14] = "Microsoft.UI.Xaml.Controls.Grid";
            _typeNameTable[15] = "Microsoft.UI.Xaml.Controls.Panel";
            _typeNameTable[16] = "Dalrenor.App.Controls.AccountControl";
            _typeNameTable[17] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[18] = "Microsoft.UI.Xaml.Controls.InfoBar";
            _typeNameTable[19] = "Microsoft.UI.Xaml.Controls.InfoBarSeverity";
            _typeNameTable[20] = "System.Enum";
            _typeNameTable[21] = "String";
            _typeNameTable[22] = "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";
            _typeNameTable[23] = "System.Windows.Input.ICommand";
            _typeNameTable[24] = "Microsoft.UI.Xaml.Style";
            _typeNameTable[25] = "Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[26] = "Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[27] = "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";
            _typeNameTable[28] = "Dalrenor.App.Controls.Shared.FluentIcon";
            _typeNameTable[29] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[30] = "Dalrenor.App.Controls.Shared.IconDefinition";
            _typeNameTable[31] = "Dalrenor.App.Controls.AgentPanelControl";
            _typeNameTable[32] = "Dalrenor.App.Controls.Shared.SectionHeader";
            _typeNameTable[33] = "Dalrenor.App.Controls.AiEditControl";
            _typeNameTable[34] = "Microsoft.UI.Xaml.Controls.MenuBar";
            // Closed generic types are written with a backtick and type-argument count, as in
            // "IList`1<...>", and a lookup by name must match that spelling character for
            // character.
            _typeNameTable[35] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.MenuBarItem>";
            _typeNameTable[36] = "Microsoft.UI.Xaml.Controls.MenuBarItem";
            _typeNameTable[37] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase>";
            _typeNameTable[38] = "Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase";
            _typeNameTable[39] = "Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem";
            _typeNameTable[40] = "Microsoft.UI.Xaml.Controls.MenuFlyoutItem";
            _typeNameTable[41] = "Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem";
            _typeNameTable[42] = "Dalrenor.App.Controls.Editor.EditorTitleBarControl";
            _typeNameTable[43] = "Microsoft.UI.Xaml.UIElement";
            _typeNameTable[44] = "Dalrenor.App.Controls.EmailUpdatesControl";
            _typeNameTable[45] = "Dalrenor.App.Controls.Shared.EditorRow";
            _typeNameTable[46] = "Dalrenor.App.Controls.Shared.UnitNumberField";
            _typeNameTable[47] = "Dalrenor.Core.Ui.UnitFieldSpec";
            _typeNameTable[48] = "Dalrenor.App.Controls.Shared.TextStyleRows";
            _typeNameTable[49] = "Dalrenor.App.Controls.Shared.TextStyleRowKind";
            _typeNameTable[50] = "Dalrenor.Core.Models.TextStyle";
            _typeNameTable[51] = "Dalrenor.App.Controls.KeyframeGraphPanel";
            _typeNameTable[52] = "Dalrenor.App.Controls.InspectorControl";
            _typeNameTable[53] = "Int32";
            _typeNameTable[54] = "Dalrenor.App.Controls.McpSetupControl";
            _typeNameTable[55] = "Dalrenor.App.Controls.Shared.Motion";
            _typeNameTable[56] = "Microsoft.UI.Xaml.Duration";
            _typeNameTable[57] = "Dalrenor.App.Controls.MediaPanel.AudioTabControl";
            _typeNameTable[58] = "Microsoft.UI.Xaml.Controls.DropDownButton";
            _typeNameTable[59] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[60] = "Dalrenor.App.Controls.MediaPanel.CaptionsTabControl";
            _typeNameTable[61] = "Dalrenor.App.Controls.MediaPanel.MediaLibraryControl";
            // Multi-argument generics are written with full nested names and ", " between
            // arguments. Under ordinal comparison, a request that differs only in spacing or
            // namespace qualification does not match.
            _typeNameTable[62] = "System.Func`3<Microsoft.UI.Xaml.XamlRoot, System.Collections.Generic.IReadOnlyList`1<Dalrenor.Core.IO.BlockedExternalMedia>, System.Threading.Tasks.Task`1<System.Collections.Generic.List`1<String>>>";
            _typeNameTable[63] = "System.MulticastDelegate";
            _typeNameTable[64] = "System.Delegate";
            _typeNameTable[65] = "System.Func`3<Microsoft.UI.Xaml.XamlRoot, System.Collections.Generic.IReadOnlyList`1<System.ValueTuple`2<String, String>>, System.Threading.Tasks.Task`1<Boolean>>";
            _typeNameTable[66] = "System.Collections.Generic.IReadOnlySet`1<String>";
            _typeNameTable[67] = "System.Collections.Generic.IReadOnlyList`1<Dalrenor.App.ViewModels.MediaEntryItem>";
            _typeNameTable[68] = "Dalrenor.App.Controls.TranscriptIndexControl";
            _typeNameTable[69] = "Dalrenor.App.Controls.GenerationComposer";
            _typeNameTable[70] = "Dalrenor.App.Controls.MediaPanel.MediaRailControl";
            _typeNameTable[71] = "Dalrenor.App.Controls.Shared.GeneratingOverlayControl";
            _typeNameTable[72] = "Dalrenor.App.Controls.Shared.GeneratingOverlayDensity";
            // Nullable value types get entries of their own, separate from their underlying type,
            // so Nullable<DateTimeOffset> at 73 and DateTimeOffset at 74 resolve to different
            // indexes.
            _typeNameTable[73] = "System.Nullable`1<System.DateTimeOffset>";
            _typeNameTable[74] = "System.DateTimeOffset";
            _typeNameTable[75] = "Microsoft.UI.Xaml.Media.ImageSource";
            _typeNameTable[76] = "System.Nullable`1<Boolean>";
            _typeNameTable[77] = "Dalrenor.App.Controls.PreviewHostControl";
            _typeNameTable[78] = "Dalrenor.App.Controls.Shared.UpdateProgressControl";
            _typeNameTable[79] = "Microsoft.UI.Xaml.Controls.Expander";
            _typeNameTable[80] = "Microsoft.UI.Xaml.Controls.ExpandDirection";
            _typeNameTable[81] = "Microsoft.UI.Xaml.Controls.DataTemplateSelector";
            _typeNameTable[82] = "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings";
            _typeNameTable[83] = "Dalrenor.App.Controls.SkillsControl";
            _typeNameTable[84] = "Dalrenor.App.Controls.SettingsControl";
            _typeNameTable[85] = "Dalrenor.App.Controls.TimelineControl";
            _typeNameTable[86] = "System.Nullable`1<Dalrenor.Core.Editing.TransitionBlockRef>";
            _typeNameTable[87] = "Dalrenor.Core.Editing.TransitionBlockRef";
            _typeNameTable[88] = "Dalrenor.Core.Audio.BeatStore";
            _typeNameTable[89] = "Dalrenor.App.Controls.TimelineChrome.AudioLevelMeterControl";
            _typeNameTable[90] = "Dalrenor.App.Controls.TimelineChrome.TimelineHeaderBarControl";
            _typeNameTable[91] = "Dalrenor.App.MainPage";
            _typeNameTable[92] = "Microsoft.UI.Xaml.Controls.Page";
            _typeNameTable[93] = "Dalrenor.App.MainWindow";
            _typeNameTable[94] = "Microsoft.UI.Xaml.Window";
            _typeNameTable[95] = "Windows.UI.Color";
            _typeNameTable[96] = "Byte";
            _typeNameTable[97] = "Microsoft.UI.Xaml.GridLength";
            _typeNameTable[98] = "Microsoft.UI.Xaml.GridUnitType";
            _typeNameTable[99] = "TimeSpan";
            _typeNameTable[100] = "Dalrenor.App.Controls.Shared.WindowPopout";
            _typeNameTable[101] = "Microsoft.UI.Xaml.Controls.Primitives.ToggleButton";
            _typeNameTable[102] = "Dalrenor.App.Controls.Shared.MenuGlyph";
            _typeNameTable[103] = "Dalrenor.App.Controls.Shared.MenuGlyphKind";
            _typeNameTable[104] = "Microsoft.UI.Xaml.Controls.ComboBoxItem";
            _typeNameTable[105] = "Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator";
            _typeNameTable[106] = "Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem";
            _typeNameTable[107] = "Dalrenor.App.Controls.GridResizeThumb";
            _typeNameTable[108] = "Microsoft.UI.Xaml.Controls.Orientation";
            _typeNameTable[109] = "Microsoft.UI.Xaml.Controls.ColumnDefinition";
            _typeNameTable[110] = "Microsoft.UI.Xaml.Controls.RowDefinition";
            _typeNameTable[111] = "Dalrenor.App.Views.Editor.EditorPage";
            _typeNameTable[112] = "Microsoft.UI.Xaml.Controls.MenuFlyout";
            _typeNameTable[113] = "Dalrenor.App.Views.HomePage";
            _typeNameTable[114] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[115] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";

            // The CLR types mirror the name list one for one. For example, _typeTable[21] is
            // System.String for the name "String", and _typeTable[53] is System.Int32 for "Int32".
            _typeTable = new global::System.Type[116];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            // typeof(System.Object) pairs with the short name "Object" at index 2, so a lookup by
            // either key lands on the same index.
            _typeTable[2] = typeof(global::System.Object);
            _typeTable[3] = typeof(global::System.Boolean);
            _typeTable[4] = typeof(global::Microsoft.UI.Xaml.CornerRadius);
            _typeTable[5] = typeof(global::System.ValueType);
            _typeTable[6] = typeof(global::System.Double);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Thickness);
            _typeTable[8] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[9] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[10] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[11] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[12] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[13] = typeof(global::Dalrenor.App.Controls.Shared.AccountAvatar);
            _typeTable[14] = typeof(global::Microsoft.UI.Xaml.Controls.Grid);
            _typeTable[15] = typeof(global::Microsoft.UI.Xaml.Controls.Panel);
            _typeTable[16] = typeof(global::Dalrenor.App.Controls.AccountControl);
            _typeTable[17] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[19] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[20] = typeof(global::System.Enum);
            _typeTable[21] = typeof(global::System.String);
            _typeTable[22] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[23] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[25] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[26] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[27] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[28] = typeof(global::Dalrenor.App.Controls.Shared.FluentIcon);
            _typeTable[29] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[30] = typeof(global::Dalrenor.App.Controls.Shared.IconDefinition);
            _typeTable[31] = typeof(global::Dalrenor.App.Controls.AgentPanelControl);
            _typeTable[32] = typeof(global::Dalrenor.App.Controls.Shared.SectionHeader);
            _typeTable[33] = typeof(global::Dalrenor.App.Controls.AiEditControl);
            _typeTable[34] = typeof(global::Microsoft.UI.Xaml.Controls.MenuBar);
            _typeTable[35] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.MenuBarItem>);
            _typeTable[36] = typeof(global::Microsoft.UI.Xaml.Controls.MenuBarItem);
            _typeTable[37] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase>);
            _typeTable[38] = typeof(global::Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase);
            _typeTable[39] = typeof(global::Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem);
            _typeTable[40] = typeof(global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem);
            _typeTable[41] = typeof(global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem);
            _typeTable[42] = typeof(global::Dalrenor.App.Controls.Editor.EditorTitleBarControl);
            _typeTable[43] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[44] = typeof(global::Dalrenor.App.Controls.EmailUpdatesControl);
            _typeTable[45] = typeof(global::Dalrenor.App.Controls.Shared.EditorRow);
            _typeTable[46] = typeof(global::Dalrenor.App.Controls.Shared.UnitNumberField);
            _typeTable[47] = typeof(global::Dalrenor.Core.Ui.UnitFieldSpec);
            _typeTable[48] = typeof(global::Dalrenor.App.Controls.Shared.TextStyleRows);
            _typeTable[49] = typeof(global::Dalrenor.App.Controls.Shared.TextStyleRowKind);
            _typeTable[50] = typeof(global::Dalrenor.Core.Models.TextStyle);
            _typeTable[51] = typeof(global::Dalrenor.App.Controls.KeyframeGraphPanel);
            _typeTable[52] = typeof(global::Dalrenor.App.Controls.InspectorControl);
            _typeTable[53] = typeof(global::System.Int32);
            _typeTable[54] = typeof(global::Dalrenor.App.Controls.McpSetupControl);
            _typeTable[55] = typeof(global::Dalrenor.App.Controls.Shared.Motion);
            _typeTable[56] = typeof(global::Microsoft.UI.Xaml.Duration);
            _typeTable[57] = typeof(global::Dalrenor.App.Controls.MediaPanel.AudioTabControl);
            _typeTable[58] = typeof(global::Microsoft.UI.Xaml.Controls.DropDownButton);
            _typeTable[59] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[60] = typeof(global::Dalrenor.App.Controls.MediaPanel.CaptionsTabControl);
            _typeTable[61] = typeof(global::Dalrenor.App.Controls.MediaPanel.MediaLibraryControl);
            _typeTable[62] = typeof(global::System.Func<global::Microsoft.UI.Xaml.XamlRoot, global::System.Collections.Generic.IReadOnlyList<global::Dalrenor.Core.IO.BlockedExternalMedia>, global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<global::System.String>>>);
            _typeTable[63] = typeof(global::System.MulticastDelegate);
            _typeTable[64] = typeof(global::System.Delegate);
            // ValueTuple<string, string> here corresponds to the name spelled
            // "System.ValueTuple`2<String, String>" at index 65 of the name table.
            _typeTable[65] = typeof(global::System.Func<global::Microsoft.UI.Xaml.XamlRoot, global::System.Collections.Generic.IReadOnlyList<global::System.ValueTuple<string, string>>, global::System.Threading.Tasks.Task<bool>>);
            _typeTable[66] = typeof(global::System.Collections.Generic.IReadOnlySet<System.String>);
            _typeTable[67] = typeof(global::System.Collections.Generic.IReadOnlyList<global::Dalrenor.App.ViewModels.MediaEntryItem>);
            _typeTable[68] = typeof(global::Dalrenor.App.Controls.TranscriptIndexControl);
            _typeTable[69] = typeof(global::Dalrenor.App.Controls.GenerationComposer);
            _typeTable[70] = typeof(global::Dalrenor.App.Controls.MediaPanel.MediaRailControl);
            _typeTable[71] = typeof(global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl);
            _typeTable[72] = typeof(global::Dalrenor.App.Controls.Shared.GeneratingOverlayDensity);
            _typeTable[73] = typeof(global::System.Nullable<System.DateTimeOffset>);
            _typeTable[74] = typeof(global::System.DateTimeOffset);
            _typeTable[75] = typeof(global::Microsoft.UI.Xaml.Media.ImageSource);
            _typeTable[76] = typeof(global::System.Nullable<System.Boolean>);
            _typeTable[77] = typeof(global::Dalrenor.App.Controls.PreviewHostControl);
            _typeTable[78] = typeof(global::Dalrenor.App.Controls.Shared.UpdateProgressControl);
            _typeTable[79] = typeof(global::Microsoft.UI.Xaml.Controls.Expander);
            _typeTable[80] = typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection);
            _typeTable[81] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[82] = typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings);
            _typeTable[83] = typeof(global::Dalrenor.App.Controls.SkillsControl);
            _typeTable[84] = typeof(global::Dalrenor.App.Controls.SettingsControl);
            _typeTable[85] = typeof(global::Dalrenor.App.Controls.TimelineControl);
            _typeTable[86] = typeof(global::System.Nullable<global::Dalrenor.Core.Editing.TransitionBlockRef>);
            _typeTable[87] = typeof(global::Dalrenor.Core.Editing.TransitionBlockRef);
            _typeTable[88] = typeof(global::Dalrenor.Core.Audio.BeatStore);
            _typeTable[89] = typeof(global::Dalrenor.App.Controls.TimelineChrome.AudioLevelMeterControl);
            _typeTable[90] = typeof(global::Dalrenor.App.Controls.TimelineChrome.TimelineHeaderBarControl);
            _typeTable[91] = typeof(global::Dalrenor.App.MainPage);
            _typeTable[92] = typeof(global::Microsoft.UI.Xaml.Controls.Page);
            _typeTable[93] = typeof(global::Dalrenor.App.MainWindow);
            _typeTable[94] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[95] = typeof(global::Windows.UI.Color);
            _typeTable[96] = typeof(global::System.Byte);
            _typeTable[97] = typeof(global::Microsoft.UI.Xaml.GridLength);
            _typeTable[98] = typeof(global::Microsoft.UI.Xaml.GridUnitType);
            _typeTable[99] = typeof(global::System.TimeSpan);
            _typeTable[100] = typeof(global::Dalrenor.App.Controls.Shared.WindowPopout);
            _typeTable[101] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton);
            _typeTable[102] = typeof(global::Dalrenor.App.Controls.Shared.MenuGlyph);
            _typeTable[103] = typeof(global::Dalrenor.App.Controls.Shared.MenuGlyphKind);
            _typeTable[104] = typeof(global::Microsoft.UI.Xaml.Controls.ComboBoxItem);
            _typeTable[105] = typeof(global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator);
            _typeTable[106] = typeof(global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem);
            _typeTable[107] = typeof(global::Dalrenor.App.Controls.GridResizeThumb);
            _typeTable[108] = typeof(global::Microsoft.UI.Xaml.Controls.Orientation);
            _typeTable[109] = typeof(global::Microsoft.UI.Xaml.Controls.ColumnDefinition);
            _typeTable[110] = typeof(global::Microsoft.UI.Xaml.Controls.RowDefinition);
            _typeTable[111] = typeof(global::Dalrenor.App.Views.Editor.EditorPage);
            _typeTable[112] = typeof(global::Microsoft.UI.Xaml.Controls.MenuFlyout);
            _typeTable[113] = typeof(global::Dalrenor.App.Views.HomePage);
            _typeTable[114] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[115] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
        }

        /// <summary>
        /// Scans the name table linearly with ordinal comparison, which is culture-insensitive and
        /// case-sensitive, and returns the first matching index or -1. A miss costs one comparison
        /// per entry, 116 in all; the callers avoid repeating a hit by caching its result.
        /// </summary>
        private int LookupTypeIndexByName(string typeName)
        {
            // Only the name array is tested here, but InitTypeTables fills both arrays, so
            // whichever lookup runs first initializes the other as well.
            if(_typeNameTable is null)
            {
                InitTypeTables();
            }
            // The bound comes from the array's own length, so the scan covers whatever size
            // InitTypeTables allocated.
            for (int i=0; i<_typeNameTable.Length; i++)
            {
                if(0 == global::System.String.CompareOrdinal(_typeNameTable[i], typeName))
                {
                    return i;
                }
            }
            // -1 is the not-found signal that both callers test before calling CreateXamlType.
            return -1;
        }

        /// <summary>
        /// Scans the type table linearly and returns the first index whose Type equals the
        /// argument, or -1; for example, typeof(bool) returns 3.
        /// </summary>
        private int LookupTypeIndexByType(global::System.Type type)
        {
            if(_typeTable is null)
            {
                InitTypeTables();
            }
            for(int i=0; i<_typeTable.Length; i++)
            {
                // Type equality is by identity, so a derived type or an open generic definition
                // matches nothing, while typeof(IList<MenuBarItem>) matches exactly and returns
                // 35.
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Each Activate_N_ method builds a new instance with the parameterless constructor of the
        /// type at table index N and returns it as object; here N is 0, matching _typeTable[0].
        /// </summary>
        private object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
        private object Activate_9_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
        private object Activate_13_AccountAvatar() { return new global::Dalrenor.App.Controls.Shared.AccountAvatar(); }
        private object Activate_16_AccountControl() { return new global::Dalrenor.App.Controls.AccountControl(); }
        private object Activate_18_InfoBar() { return new global::Microsoft.UI.Xaml.Controls.InfoBar(); }
        private object Activate_27_InfoBarTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings(); }
        private object Activate_28_FluentIcon() { return new global::Dalrenor.App.Controls.Shared.FluentIcon(); }
        private object Activate_31_AgentPanelControl() { return new global::Dalrenor.App.Controls.AgentPanelControl(); }
        private object Activate_32_SectionHeader() { return new global::Dalrenor.App.Controls.Shared.SectionHeader(); }
        private object Activate_33_AiEditControl() { return new global::Dalrenor.App.Controls.AiEditControl(); }
        private object Activate_34_MenuBar() { return new global::Microsoft.UI.Xaml.Controls.MenuBar(); }
        private object Activate_36_MenuBarItem() { return new global::Microsoft.UI.Xaml.Controls.MenuBarItem(); }
        private object Activate_39_RadioMenuFlyoutItem() { return new global::Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem(); }
        private object Activate_42_EditorTitleBarControl() { return new global::Dalrenor.App.Controls.Editor.EditorTitleBarControl(); }
        private object Activate_44_EmailUpdatesControl() { return new global::Dalrenor.App.Controls.EmailUpdatesControl(); }
        private object Activate_45_EditorRow() { return new global::Dalrenor.App.Controls.Shared.EditorRow(); }
        private object Activate_46_UnitNumberField() { return new global::Dalrenor.App.Controls.Shared.UnitNumberField(); }
        /// <summary>
        /// Types from other namespaces, such as UnitFieldSpec and TextStyle, are created in the
        /// same way, so they need a parameterless constructor that this class can reach.
        /// </summary>
        private object Activate_47_UnitFieldSpec() { return new global::Dalrenor.Core.Ui.UnitFieldSpec(); }
        private object Activate_48_TextStyleRows() { return new global::Dalrenor.App.Controls.Shared.TextStyleRows(); }
        private object Activate_50_TextStyle() { return new global::Dalrenor.Core.Models.TextStyle(); }
        private object Activate_51_KeyframeGraphPanel() { return new global::Dalrenor.App.Controls.KeyframeGraphPanel(); }
        private object Activate_52_InspectorControl() { return new global::Dalrenor.App.Controls.InspectorControl(); }
        private object Activate_54_McpSetupControl() { return new global::Dalrenor.App.Controls.McpSetupControl(); }
        private object Activate_57_AudioTabControl() { return new global::Dalrenor.App.Controls.MediaPanel.AudioTabControl(); }
        private object Activate_58_DropDownButton() { return new global::Microsoft.UI.Xaml.Controls.DropDownButton(); }
        private object Activate_60_CaptionsTabControl() { return new global::Dalrenor.App.Controls.MediaPanel.CaptionsTabControl(); }
        private object Activate_61_MediaLibraryControl() { return new global::Dalrenor.App.Controls.MediaPanel.MediaLibraryControl(); }
        private object Activate_68_TranscriptIndexControl() { return new global::Dalrenor.App.Controls.TranscriptIndexControl(); }
        private object Activate_69_GenerationComposer() { return new global::Dalrenor.App.Controls.GenerationComposer(); }
        private object Activate_70_MediaRailControl() { return new global::Dalrenor.App.Controls.MediaPanel.MediaRailControl(); }
        private object Activate_71_GeneratingOverlayControl() { return new global::Dalrenor.App.Controls.Shared.GeneratingOverlayControl(); }
        private object Activate_77_PreviewHostControl() { return new global::Dalrenor.App.Controls.PreviewHostControl(); }
        private object Activate_78_UpdateProgressControl() { return new global::Dalrenor.App.Controls.Shared.UpdateProgressControl(); }
        private object Activate_79_Expander() { return new global::Microsoft.UI.Xaml.Controls.Expander(); }
        private object Activate_83_SkillsControl() { return new global::Dalrenor.App.Controls.SkillsControl(); }
        private object Activate_84_SettingsControl() { return new global::Dalrenor.App.Controls.SettingsControl(); }
        private object Activate_85_TimelineControl() { return new global::Dalrenor.App.Controls.TimelineControl(); }
        private object Activate_89_AudioLevelMeterControl() { return new global::Dalrenor.App.Controls.TimelineChrome.AudioLevelMeterControl(); }
        private object Activate_90_TimelineHeaderBarControl() { return new global::Dalrenor.App.Controls.TimelineChrome.TimelineHeaderBarControl(); }
        /// <summary>
        /// MainPage at index 91 and MainWindow at index 93 are created through parameterless
        /// constructors as well, so creation through this path passes them no arguments.
        /// </summary>
        private object Activate_91_MainPage() { return new global::Dalrenor.App.MainPage(); }
        private object Activate_93_MainWindow() { return new global::Dalrenor.App.MainWindow(); }
        private object Activate_102_MenuGlyph() { return new global::Dalrenor.App.Controls.Shared.MenuGlyph(); }
        private object Activate_107_GridResizeThumb() { return new global::Dalrenor.App.Controls.GridResizeThumb(); }
        private object Activate_111_EditorPage() { return new global::Dalrenor.App.Views.Editor.EditorPage(); }
        private object Activate_113_HomePage() { return new global::Dalrenor.App.Views.HomePage(); }
        /// <summary>
        /// TreeViewNode at index 114 is created here. The list type at 115 is an interface, so it
        /// cannot be instantiated and has no Activate method.
        /// </summary>
        private object Activate_114_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }

        // Static Constructors from Activations
        private void StaticInitializer_0_XamlControlsResources() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle); }
        /// <summary>
        /// Each StaticInitializer_N_ method passes the TypeHandle of the type at index N to
        /// RuntimeHelpers.RunClassConstructor, which runs that type's static constructor if it has
        /// not yet run. Because the runtime runs a static constructor at most once, repeated calls
        /// do not run it again.
        /// </summary>
        private void StaticInitializer_4_CornerRadius() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.CornerRadius).TypeHandle); }
        private void StaticInitializer_5_ValueType() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle); }
        /// <summary>
        /// Value types such as Thickness at 7 and CornerRadius at 4 are handled like classes, since
        /// RunClassConstructor takes only the type handle.
        /// </summary>
        private void StaticInitializer_7_Thickness() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle); }
        /// <summary>
        /// ProgressRing has both an Activate method and a static initializer at index 9, so its
        /// static constructor can be forced to run before any instance is created.
        /// </summary>
        private void StaticInitializer_9_ProgressRing() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle); }
        private void StaticInitializer_11_ProgressRingTemplateSettings() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle); }
        private void StaticInitializer_13_AccountAvatar() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Dalrenor.App.Controls.Shared.AccountAvatar).TypeHandle); }
        private void StaticInitializer_16_AccountControl() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Dalrenor.App.Controls.AccountControl).TypeHandle); }
        /// <summary>
        /// InfoBar at index 18 likewise pairs this initializer with Activate_18_InfoBar, both keyed
        /// by the same table position.
        /// </summary>
        private void StaticInitializer_18_InfoBar() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBar).TypeHandle); }
    }
}
