/*
 * Maps a member's full name, which is the declaring type's full name plus a dot plus the member's
 * short name, to a newly built XamlMember. That object records the short name, the value type as a
 * string, the member's flags, and the getter and setter methods of this class that read and write
 * it. Each branch first looks up the declaring type through GetXamlTypeByName, so that type is
 * resolved before its member. It then sets one of a few fixed flag patterns: dependency property,
 * attachable with a target type, or read-only with a Getter and no Setter. Names with no branch
 * give null, so callers must expect a null member. The accessor methods are numbered in branch
 * order from 0 to 148.
 */
using System.CodeDom.Compiler;
using System.Xml.Schema;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.UI.Text;
using Windows.ApplicationModel;
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Dalrenor.Core.Ui;
using Microsoft.UI.Xaml.Media.Media3D;
namespace Dalrenor.App.Dalrenor_App_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        /// <summary>
        /// Builds a new member object on every call, and nothing in this method caches it, so two
        /// calls with the same name return two distinct objects. The key must match exactly,
        /// including case and namespace, because a C# string switch compares ordinally. For
        /// example, "Microsoft.UI.Xaml.Thickness.left" finds no branch and returns null.
        /// </summary>
        private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            // Starts as null and stays null when no case matches, which is how the method reports
            // an unknown member. The local has the concrete XamlMember type so that the
            // flag-setting calls and the Getter and Setter assignments are reachable before it is
            // returned through the IXamlMember interface.
            global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember member = null;
            // The case labels are full names, so members with the same short name on different
            // types stay apart. Value appears on ProgressRing, UnitNumberField, TextStyleRows and
            // GridLength, each with its own accessor. C# rejects two identical case labels, so
            // every full name has at most one branch.
            switch (longMemberName)
            {
            // XamlControlsResources.UseCompactResources is a Boolean flagged as a dependency
            // property with both accessors, so markup can read and set it. Every branch repeats
            // the same steps in the same order: resolve the declaring type, construct the member
            // with its short name and type string, set any flags, then attach the accessors.
            case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                // The lookup result is discarded; the call is made only to resolve the declaring
                // type before the member is built. The cast accepts null. If the lookup returned
                // an object that is not a XamlUserType, the cast would throw InvalidCastException
                // and no member would be built.
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                // The first argument ties the member to this provider and the second is the short
                // member name as written in markup. The third names the value type as a string
                // rather than a Type object, using the short form "Boolean" that this method uses
                // for all primitives.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "UseCompactResources", "Boolean");
                member.SetIsDependencyProperty();
                // Each Getter and Setter is a method group converted to a delegate. The number in
                // each accessor name is unique and rises in branch order, from get_0 here to
                // get_148 at the end, so a new branch needs a fresh number and a matching pair of
                // methods.
                member.Getter = get_0_XamlControlsResources_UseCompactResources;
                member.Setter = set_0_XamlControlsResources_UseCompactResources;
                break;
            // CornerRadius.TopLeft through BottomLeft are four Double members with no
            // dependency-property flag. Each corner has its own accessor pair, get_1 to get_4 and
            // set_1 to set_4, numbered in the order of the branches.
            case "Microsoft.UI.Xaml.CornerRadius.TopLeft":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "TopLeft", "Double");
                member.Getter = get_1_CornerRadius_TopLeft;
                member.Setter = set_1_CornerRadius_TopLeft;
                break;
            case "Microsoft.UI.Xaml.CornerRadius.TopRight":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "TopRight", "Double");
                member.Getter = get_2_CornerRadius_TopRight;
                member.Setter = set_2_CornerRadius_TopRight;
                break;
            case "Microsoft.UI.Xaml.CornerRadius.BottomRight":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "BottomRight", "Double");
                member.Getter = get_3_CornerRadius_BottomRight;
                member.Setter = set_3_CornerRadius_BottomRight;
                break;
            case "Microsoft.UI.Xaml.CornerRadius.BottomLeft":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "BottomLeft", "Double");
                member.Getter = get_4_CornerRadius_BottomLeft;
                member.Setter = set_4_CornerRadius_BottomLeft;
                break;
            // Thickness.Left, Top, Right and Bottom have the same shape as the CornerRadius
            // corners: Double, no dependency-property flag, accessors 5 to 8. For example, the key
            // "Microsoft.UI.Xaml.Thickness.Top" yields a member named "Top" of type "Double" whose
            // getter is get_6_Thickness_Top.
            case "Microsoft.UI.Xaml.Thickness.Left":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Left", "Double");
                member.Getter = get_5_Thickness_Left;
                member.Setter = set_5_Thickness_Left;
                break;
            case "Microsoft.UI.Xaml.Thickness.Top":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Top", "Double");
                member.Getter = get_6_Thickness_Top;
                member.Setter = set_6_Thickness_Top;
                break;
            case "Microsoft.UI.Xaml.Thickness.Right":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Right", "Double");
                member.Getter = get_7_Thickness_Right;
                member.Setter = set_7_Thickness_Right;
                break;
            case "Microsoft.UI.Xaml.Thickness.Bottom":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Bottom", "Double");
                member.Getter = get_8_Thickness_Bottom;
                member.Setter = set_8_Thickness_Bottom;
                break;
            // ProgressRing's IsActive, IsIndeterminate, Maximum, Minimum and Value are settable
            // dependency properties using accessors 9 to 14, with TemplateSettings taking number
            // 13 between them. This method sets no range between Minimum and Maximum; they are
            // independent members with independent setters.
            case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsActive", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_9_ProgressRing_IsActive;
                member.Setter = set_9_ProgressRing_IsActive;
                break;
            case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_10_ProgressRing_IsIndeterminate;
                member.Setter = set_10_ProgressRing_IsIndeterminate;
                break;
            case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Maximum", "Double");
                member.SetIsDependencyProperty();
                member.Getter = get_11_ProgressRing_Maximum;
                member.Setter = set_11_ProgressRing_Maximum;
                break;
            case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Minimum", "Double");
                member.SetIsDependencyProperty();
                member.Getter = get_12_ProgressRing_Minimum;
                member.Setter = set_12_ProgressRing_Minimum;
                break;
            // TemplateSettings is read-only: only a Getter is attached and SetIsReadOnly is
            // called, so markup cannot assign it through this member. Unlike the InfoBar
            // TemplateSettings branch further down, this one is not flagged as a dependency
            // property.
            case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                member.Getter = get_13_ProgressRing_TemplateSettings;
                member.SetIsReadOnly();
                break;
            case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Value", "Double");
                member.SetIsDependencyProperty();
                member.Getter = get_14_ProgressRing_Value;
                member.Setter = set_14_ProgressRing_Value;
                break;
            // AccountControl.ShowHeading has a getter and a setter but no dependency-property
            // flag, so it is an ordinary settable member. EditorRow.ShowLabel and
            // ColorWell.ShowValue below have the same shape, while their neighbours on the same
            // controls are flagged.
            case "Dalrenor.App.Controls.AccountControl.ShowHeading":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.AccountControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ShowHeading", "Boolean");
                member.Getter = get_15_AccountControl_ShowHeading;
                member.Setter = set_15_AccountControl_ShowHeading;
                break;
            // FluentIcon.Fill and Icon are settable dependency properties. Fill takes a Brush and
            // Icon takes an IconDefinition from the same Controls.Shared namespace; the
            // IconDefinition type is named in full because it is not a primitive.
            case "Dalrenor.App.Controls.Shared.FluentIcon.Fill":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.FluentIcon");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Fill", "Microsoft.UI.Xaml.Media.Brush");
                member.SetIsDependencyProperty();
                member.Getter = get_16_FluentIcon_Fill;
                member.Setter = set_16_FluentIcon_Fill;
                break;
            case "Dalrenor.App.Controls.Shared.FluentIcon.Icon":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.FluentIcon");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Icon", "Dalrenor.App.Controls.Shared.IconDefinition");
                member.SetIsDependencyProperty();
                member.Getter = get_17_FluentIcon_Icon;
                member.Setter = set_17_FluentIcon_Icon;
                break;
            // The InfoBar members, accessors 18 to 31, are all flagged as dependency properties.
            // Content and CloseButtonCommandParameter are typed Object, so any value fits them.
            // CloseButtonCommand is typed by the full interface name
            // System.Windows.Input.ICommand.
            case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Content", "Object");
                member.SetIsDependencyProperty();
                member.Getter = get_18_InfoBar_Content;
                member.Setter = set_18_InfoBar_Content;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsClosable", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_19_InfoBar_IsClosable;
                member.Setter = set_19_InfoBar_IsClosable;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsOpen", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_20_InfoBar_IsOpen;
                member.Setter = set_20_InfoBar_IsOpen;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                // Severity is typed by the full name of the InfoBarSeverity enum, so it takes one
                // of that enum's values rather than free text.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Severity", "Microsoft.UI.Xaml.Controls.InfoBarSeverity");
                member.SetIsDependencyProperty();
                member.Getter = get_21_InfoBar_Severity;
                member.Setter = set_21_InfoBar_Severity;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Title", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_22_InfoBar_Title;
                member.Setter = set_22_InfoBar_Title;
                break;
            // ActionButton is typed as the ButtonBase primitive rather than Button, so any control
            // deriving from ButtonBase can be assigned.
            case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ActionButton", "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
                member.SetIsDependencyProperty();
                member.Getter = get_23_InfoBar_ActionButton;
                member.Setter = set_23_InfoBar_ActionButton;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                member.SetIsDependencyProperty();
                member.Getter = get_24_InfoBar_CloseButtonCommand;
                member.Setter = set_24_InfoBar_CloseButtonCommand;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommandParameter", "Object");
                member.SetIsDependencyProperty();
                member.Getter = get_25_InfoBar_CloseButtonCommandParameter;
                member.Setter = set_25_InfoBar_CloseButtonCommandParameter;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                member.SetIsDependencyProperty();
                member.Getter = get_26_InfoBar_CloseButtonStyle;
                member.Setter = set_26_InfoBar_CloseButtonStyle;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                // ContentTemplate takes a DataTemplate and the IconSource member below takes an
                // IconSource from the Controls namespace. Both are settable dependency properties
                // like the rest of InfoBar.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ContentTemplate", "Microsoft.UI.Xaml.DataTemplate");
                member.SetIsDependencyProperty();
                member.Getter = get_27_InfoBar_ContentTemplate;
                member.Setter = set_27_InfoBar_ContentTemplate;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                member.SetIsDependencyProperty();
                member.Getter = get_28_InfoBar_IconSource;
                member.Setter = set_28_InfoBar_IconSource;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsIconVisible", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_29_InfoBar_IsIconVisible;
                member.Setter = set_29_InfoBar_IsIconVisible;
                break;
            case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                // Message and Title are both String members with identical flags; only the short
                // name and the accessor number, 30 versus 22, tell them apart.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Message", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_30_InfoBar_Message;
                member.Setter = set_30_InfoBar_Message;
                break;
            // InfoBar.TemplateSettings is both a dependency property and read-only. The two flags
            // are independent, and read-only here only means that no Setter is attached.
            case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
                member.SetIsDependencyProperty();
                member.Getter = get_31_InfoBar_TemplateSettings;
                member.SetIsReadOnly();
                break;
            // AgentPanelControl.IsChatConfigured is read-only and not a dependency property:
            // markup can read it, for example in a binding, but this member offers no way to write
            // it.
            case "Dalrenor.App.Controls.AgentPanelControl.IsChatConfigured":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.AgentPanelControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsChatConfigured", "Boolean");
                member.Getter = get_32_AgentPanelControl_IsChatConfigured;
                member.SetIsReadOnly();
                break;
            // The SectionHeader members, accessors 33 to 40, are all settable dependency
            // properties. Title, SectionId, ToggleOnContent and ToggleOffContent are strings,
            // SectionContent is an Object, and IsExpanded, HasToggle and IsOn are Booleans.
            case "Dalrenor.App.Controls.Shared.SectionHeader.Title":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.SectionHeader");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Title", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_33_SectionHeader_Title;
                member.Setter = set_33_SectionHeader_Title;
                break;
            case "Dalrenor.App.Controls.Shared.SectionHeader.SectionId":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.SectionHeader");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "SectionId", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_34_SectionHeader_SectionId;
                member.Setter = set_34_SectionHeader_SectionId;
                break;
            case "Dalrenor.App.Controls.Shared.SectionHeader.SectionContent":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.SectionHeader");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "SectionContent", "Object");
                member.SetIsDependencyProperty();
                member.Getter = get_35_SectionHeader_SectionContent;
                member.Setter = set_35_SectionHeader_SectionContent;
                break;
            case "Dalrenor.App.Controls.Shared.SectionHeader.IsExpanded":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.SectionHeader");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_36_SectionHeader_IsExpanded;
                member.Setter = set_36_SectionHeader_IsExpanded;
                break;
            case "Dalrenor.App.Controls.Shared.SectionHeader.HasToggle":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.SectionHeader");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "HasToggle", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_37_SectionHeader_HasToggle;
                member.Setter = set_37_SectionHeader_HasToggle;
                break;
            case "Dalrenor.App.Controls.Shared.SectionHeader.IsOn":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.SectionHeader");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsOn", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_38_SectionHeader_IsOn;
                member.Setter = set_38_SectionHeader_IsOn;
                break;
            case "Dalrenor.App.Controls.Shared.SectionHeader.ToggleOnContent":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.SectionHeader");
                // ToggleOnContent and ToggleOffContent are typed String, not Object, so unlike
                // SectionContent they hold text only.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ToggleOnContent", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_39_SectionHeader_ToggleOnContent;
                member.Setter = set_39_SectionHeader_ToggleOnContent;
                break;
            case "Dalrenor.App.Controls.Shared.SectionHeader.ToggleOffContent":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.SectionHeader");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ToggleOffContent", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_40_SectionHeader_ToggleOffContent;
                member.Setter = set_40_SectionHeader_ToggleOffContent;
                break;
            // MenuBar.Items is a read-only list typed IList`1 of MenuBarItem. The backtick and 1
            // give the generic arity, and the angle brackets give the type argument. Only a Getter
            // is attached, so the list itself cannot be replaced through this member.
            case "Microsoft.UI.Xaml.Controls.MenuBar.Items":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.MenuBar");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Items", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.MenuBarItem>");
                member.SetIsDependencyProperty();
                member.Getter = get_41_MenuBar_Items;
                member.SetIsReadOnly();
                break;
            // MenuBarItem.Items follows the same read-only list pattern with MenuFlyoutItemBase
            // elements. Its Title, in contrast, is a settable String dependency property.
            case "Microsoft.UI.Xaml.Controls.MenuBarItem.Items":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.MenuBarItem");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Items", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase>");
                member.SetIsDependencyProperty();
                member.Getter = get_42_MenuBarItem_Items;
                member.SetIsReadOnly();
                break;
            case "Microsoft.UI.Xaml.Controls.MenuBarItem.Title":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.MenuBarItem");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Title", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_43_MenuBarItem_Title;
                member.Setter = set_43_MenuBarItem_Title;
                break;
            // RadioMenuFlyoutItem.GroupName and IsChecked are ordinary settable dependency
            // properties on the item itself, accessors 44 and 45.
            case "Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem.GroupName":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "GroupName", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_44_RadioMenuFlyoutItem_GroupName;
                member.Setter = set_44_RadioMenuFlyoutItem_GroupName;
                break;
            case "Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem.IsChecked":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsChecked", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_45_RadioMenuFlyoutItem_IsChecked;
                member.Setter = set_45_RadioMenuFlyoutItem_IsChecked;
                break;
            // AreCheckStatesEnabled is declared on RadioMenuFlyoutItem but targets
            // MenuFlyoutSubItem, so markup sets it as an attached property on a sub-item element.
            // SetTargetTypeName records that target by its full name. It is the only member here
            // that is both attachable and flagged as a dependency property.
            case "Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem.AreCheckStatesEnabled":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "AreCheckStatesEnabled", "Boolean");
                member.SetTargetTypeName("Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem");
                member.SetIsDependencyProperty();
                member.SetIsAttachable();
                member.Getter = get_46_RadioMenuFlyoutItem_AreCheckStatesEnabled;
                member.Setter = set_46_RadioMenuFlyoutItem_AreCheckStatesEnabled;
                break;
            // EditorTitleBarControl exposes DragRegion, ProjectTitle and IsLiveGestureActive as
            // read-only members without the dependency-property flag, using accessors 47 to 49.
            case "Dalrenor.App.Controls.Editor.EditorTitleBarControl.DragRegion":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Editor.EditorTitleBarControl");
                // DragRegion is typed UIElement and is read-only: the control hands out an element
                // through its getter, and no Setter is attached that could swap it.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "DragRegion", "Microsoft.UI.Xaml.UIElement");
                member.Getter = get_47_EditorTitleBarControl_DragRegion;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.Editor.EditorTitleBarControl.ProjectTitle":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Editor.EditorTitleBarControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ProjectTitle", "String");
                member.Getter = get_48_EditorTitleBarControl_ProjectTitle;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.Editor.EditorTitleBarControl.IsLiveGestureActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Editor.EditorTitleBarControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsLiveGestureActive", "Boolean");
                member.Getter = get_49_EditorTitleBarControl_IsLiveGestureActive;
                member.SetIsReadOnly();
                break;
            // In the EditorRow members, accessors 50 to 55, Label, LabelHelp, RowContent,
            // RowAccessory and CanReset are dependency properties. ShowLabel has both accessors
            // but no flag. RowContent and RowAccessory are typed Object, so a row can hold any
            // element or value.
            case "Dalrenor.App.Controls.Shared.EditorRow.Label":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.EditorRow");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Label", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_50_EditorRow_Label;
                member.Setter = set_50_EditorRow_Label;
                break;
            case "Dalrenor.App.Controls.Shared.EditorRow.LabelHelp":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.EditorRow");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "LabelHelp", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_51_EditorRow_LabelHelp;
                member.Setter = set_51_EditorRow_LabelHelp;
                break;
            case "Dalrenor.App.Controls.Shared.EditorRow.RowContent":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.EditorRow");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "RowContent", "Object");
                member.SetIsDependencyProperty();
                member.Getter = get_52_EditorRow_RowContent;
                member.Setter = set_52_EditorRow_RowContent;
                break;
            case "Dalrenor.App.Controls.Shared.EditorRow.RowAccessory":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.EditorRow");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "RowAccessory", "Object");
                member.SetIsDependencyProperty();
                member.Getter = get_53_EditorRow_RowAccessory;
                member.Setter = set_53_EditorRow_RowAccessory;
                break;
            case "Dalrenor.App.Controls.Shared.EditorRow.ShowLabel":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.EditorRow");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ShowLabel", "Boolean");
                member.Getter = get_54_EditorRow_ShowLabel;
                member.Setter = set_54_EditorRow_ShowLabel;
                break;
            case "Dalrenor.App.Controls.Shared.EditorRow.CanReset":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.EditorRow");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "CanReset", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_55_EditorRow_CanReset;
                member.Setter = set_55_EditorRow_CanReset;
                break;
            // In ColorWell, Purpose and ColorValue are settable dependency properties and
            // ShowValue is settable without the flag. Hex is read-only with only a Getter, so it
            // can be read but never assigned through this member.
            case "Dalrenor.App.Controls.Shared.ColorWell.Purpose":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.ColorWell");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Purpose", "String");
                member.SetIsDependencyProperty();
                member.Getter = get_56_ColorWell_Purpose;
                member.Setter = set_56_ColorWell_Purpose;
                break;
            case "Dalrenor.App.Controls.Shared.ColorWell.ShowValue":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.ColorWell");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ShowValue", "Boolean");
                member.Getter = get_57_ColorWell_ShowValue;
                member.Setter = set_57_ColorWell_ShowValue;
                break;
            case "Dalrenor.App.Controls.Shared.ColorWell.ColorValue":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.ColorWell");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ColorValue", "Dalrenor.Core.Models.TextStyle.RGBA");
                member.SetIsDependencyProperty();
                member.Getter = get_58_ColorWell_ColorValue;
                member.Setter = set_58_ColorWell_ColorValue;
                break;
            case "Dalrenor.App.Controls.Shared.ColorWell.Hex":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.ColorWell");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Hex", "String");
                member.Getter = get_59_ColorWell_Hex;
                member.SetIsReadOnly();
                break;
            // In UnitNumberField, Spec, Value and IsMixed are settable dependency properties. Spec
            // takes a UnitFieldSpec from the Dalrenor.Core.Ui namespace imported above.
            // DiffersFromDefault and HasPendingText are read-only Booleans with Getters only,
            // accessors 63 and 64.
            case "Dalrenor.App.Controls.Shared.UnitNumberField.Spec":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.UnitNumberField");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Spec", "Dalrenor.Core.Ui.UnitFieldSpec");
                member.SetIsDependencyProperty();
                member.Getter = get_60_UnitNumberField_Spec;
                member.Setter = set_60_UnitNumberField_Spec;
                break;
            case "Dalrenor.App.Controls.Shared.UnitNumberField.Value":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.UnitNumberField");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Value", "Double");
                member.SetIsDependencyProperty();
                member.Getter = get_61_UnitNumberField_Value;
                member.Setter = set_61_UnitNumberField_Value;
                break;
            case "Dalrenor.App.Controls.Shared.UnitNumberField.IsMixed":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.UnitNumberField");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsMixed", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_62_UnitNumberField_IsMixed;
                member.Setter = set_62_UnitNumberField_IsMixed;
                break;
            case "Dalrenor.App.Controls.Shared.UnitNumberField.DiffersFromDefault":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.UnitNumberField");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "DiffersFromDefault", "Boolean");
                member.Getter = get_63_UnitNumberField_DiffersFromDefault;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.Shared.UnitNumberField.HasPendingText":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.UnitNumberField");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "HasPendingText", "Boolean");
                member.Getter = get_64_UnitNumberField_HasPendingText;
                member.SetIsReadOnly();
                break;
            // The TextStyleRows members, accessors 65 to 67, are all settable, but none is flagged
            // as a dependency property. Value and Defaults share the TextStyle value type but keep
            // separate accessors, so reading one never goes through the other's getter.
            case "Dalrenor.App.Controls.Shared.TextStyleRows.ShownRows":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.TextStyleRows");
                // ShownRows is typed TextStyleRowKind, a Controls.Shared type named in full
                // because it is not a primitive.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ShownRows", "Dalrenor.App.Controls.Shared.TextStyleRowKind");
                member.Getter = get_65_TextStyleRows_ShownRows;
                member.Setter = set_65_TextStyleRows_ShownRows;
                break;
            case "Dalrenor.App.Controls.Shared.TextStyleRows.Value":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.TextStyleRows");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Value", "Dalrenor.Core.Models.TextStyle");
                member.Getter = get_66_TextStyleRows_Value;
                member.Setter = set_66_TextStyleRows_Value;
                break;
            case "Dalrenor.App.Controls.Shared.TextStyleRows.Defaults":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.TextStyleRows");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Defaults", "Dalrenor.Core.Models.TextStyle");
                member.Getter = get_67_TextStyleRows_Defaults;
                member.Setter = set_67_TextStyleRows_Defaults;
                break;
            // InspectorControl's ClipHeaderPadding is a read-only Thickness and IsLiveEditActive
            // is a read-only Boolean.
            case "Dalrenor.App.Controls.InspectorControl.ClipHeaderPadding":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.InspectorControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ClipHeaderPadding", "Microsoft.UI.Xaml.Thickness");
                member.Getter = get_68_InspectorControl_ClipHeaderPadding;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.InspectorControl.IsLiveEditActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.InspectorControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsLiveEditActive", "Boolean");
                member.Getter = get_69_InspectorControl_IsLiveEditActive;
                member.SetIsReadOnly();
                break;
            // PlayheadFrame is an Int32 with both accessors and no dependency-property flag, the
            // same shape it has on PreviewHostControl and TimelineControl. Each of the three has
            // its own accessor pair: 70, 97 and 112.
            case "Dalrenor.App.Controls.InspectorControl.PlayheadFrame":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.InspectorControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "PlayheadFrame", "Int32");
                member.Getter = get_70_InspectorControl_PlayheadFrame;
                member.Setter = set_70_InspectorControl_PlayheadFrame;
                break;
            // Motion.Fade is attachable and targets UIElement, so it is set on any element as
            // Motion.Fade rather than on a Motion instance. It is typed Duration and, unlike
            // AreCheckStatesEnabled, is not flagged as a dependency property; the attachable flag
            // and the target name are set independently of that flag.
            case "Dalrenor.App.Controls.Shared.Motion.Fade":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.Motion");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Fade", "Microsoft.UI.Xaml.Duration");
                member.SetTargetTypeName("Microsoft.UI.Xaml.UIElement");
                member.SetIsAttachable();
                member.Getter = get_71_Motion_Fade;
                member.Setter = set_71_Motion_Fade;
                break;
            // IsLiveGestureActive appears on seven controls in this method, always as a read-only
            // Boolean with only a Getter. The full name picks the accessor: the AudioTabControl
            // key resolves to get_72 and the CaptionsTabControl key to get_73. Adding the property
            // to another control therefore needs its own branch and accessor.
            case "Dalrenor.App.Controls.MediaPanel.AudioTabControl.IsLiveGestureActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.AudioTabControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsLiveGestureActive", "Boolean");
                member.Getter = get_72_AudioTabControl_IsLiveGestureActive;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.MediaPanel.CaptionsTabControl.IsLiveGestureActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.CaptionsTabControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsLiveGestureActive", "Boolean");
                member.Getter = get_73_CaptionsTabControl_IsLiveGestureActive;
                member.SetIsReadOnly();
                break;
            // MediaLibraryControl.ChooseExternalMediaHandler is a settable delegate typed Func`3.
            // It takes a XamlRoot and a read-only list of BlockedExternalMedia, and returns a Task
            // of a List of String. The 3 counts all three type arguments, the last being the
            // return type, and each nested generic carries its own backtick count.
            case "Dalrenor.App.Controls.MediaPanel.MediaLibraryControl.ChooseExternalMediaHandler":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaLibraryControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ChooseExternalMediaHandler", "System.Func`3<Microsoft.UI.Xaml.XamlRoot, System.Collections.Generic.IReadOnlyList`1<Dalrenor.Core.IO.BlockedExternalMedia>, System.Threading.Tasks.Task`1<System.Collections.Generic.List`1<String>>>");
                member.Getter = get_74_MediaLibraryControl_ChooseExternalMediaHandler;
                member.Setter = set_74_MediaLibraryControl_ChooseExternalMediaHandler;
                break;
            // ConfirmRedirectedExternalMediaHandler is the same kind of settable delegate. It
            // takes a XamlRoot and a read-only list of string pairs, written ValueTuple`2<String,
            // String>, and returns a Task of Boolean. Neither handler is flagged as a dependency
            // property.
            case "Dalrenor.App.Controls.MediaPanel.MediaLibraryControl.ConfirmRedirectedExternalMediaHandler":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaLibraryControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ConfirmRedirectedExternalMediaHandler", "System.Func`3<Microsoft.UI.Xaml.XamlRoot, System.Collections.Generic.IReadOnlyList`1<System.ValueTuple`2<String, String>>, System.Threading.Tasks.Task`1<Boolean>>");
                member.Getter = get_75_MediaLibraryControl_ConfirmRedirectedExternalMediaHandler;
                member.Setter = set_75_MediaLibraryControl_ConfirmRedirectedExternalMediaHandler;
                break;
            // SelectedMediaIds is a read-only IReadOnlySet of String and WorkspaceMediaItems is a
            // read-only IReadOnlyList of MediaEntryItem. MediaRailControl repeats both with the
            // same type strings but its own accessors, 81 and 82 instead of 76 and 77.
            case "Dalrenor.App.Controls.MediaPanel.MediaLibraryControl.SelectedMediaIds":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaLibraryControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "SelectedMediaIds", "System.Collections.Generic.IReadOnlySet`1<String>");
                member.Getter = get_76_MediaLibraryControl_SelectedMediaIds;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.MediaPanel.MediaLibraryControl.WorkspaceMediaItems":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaLibraryControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "WorkspaceMediaItems", "System.Collections.Generic.IReadOnlyList`1<Dalrenor.App.ViewModels.MediaEntryItem>");
                member.Getter = get_77_MediaLibraryControl_WorkspaceMediaItems;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.MediaPanel.MediaLibraryControl.IsLiveGestureActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaLibraryControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsLiveGestureActive", "Boolean");
                member.Getter = get_78_MediaLibraryControl_IsLiveGestureActive;
                member.SetIsReadOnly();
                break;
            // MediaRailControl.ActiveTab and IsMediaTabActive are read-only, a String and a
            // Boolean, using accessors 79 and 80.
            case "Dalrenor.App.Controls.MediaPanel.MediaRailControl.ActiveTab":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaRailControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ActiveTab", "String");
                member.Getter = get_79_MediaRailControl_ActiveTab;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.MediaPanel.MediaRailControl.IsMediaTabActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaRailControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsMediaTabActive", "Boolean");
                member.Getter = get_80_MediaRailControl_IsMediaTabActive;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.MediaPanel.MediaRailControl.SelectedMediaIds":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaRailControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "SelectedMediaIds", "System.Collections.Generic.IReadOnlySet`1<String>");
                member.Getter = get_81_MediaRailControl_SelectedMediaIds;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.MediaPanel.MediaRailControl.WorkspaceMediaItems":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaRailControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "WorkspaceMediaItems", "System.Collections.Generic.IReadOnlyList`1<Dalrenor.App.ViewModels.MediaEntryItem>");
                member.Getter = get_82_MediaRailControl_WorkspaceMediaItems;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.MediaPanel.MediaRailControl.IsLiveGestureActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.MediaPanel.MediaRailControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsLiveGestureActive", "Boolean");
                member.Getter = get_83_MediaRailControl_IsLiveGestureActive;
                member.SetIsReadOnly();
                break;
            // None of the GeneratingOverlayControl members, accessors 84 to 93, is flagged as a
            // dependency property. Density, Label, StartedAt, ReferenceBackdrop, IsActive,
            // ReduceMotionOverride and OverlayCornerRadius have both accessors; the last three are
            // read-only.
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.Density":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Density", "Dalrenor.App.Controls.Shared.GeneratingOverlayDensity");
                member.Getter = get_84_GeneratingOverlayControl_Density;
                member.Setter = set_84_GeneratingOverlayControl_Density;
                break;
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.Label":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Label", "String");
                member.Getter = get_85_GeneratingOverlayControl_Label;
                member.Setter = set_85_GeneratingOverlayControl_Label;
                break;
            // StartedAt is a nullable DateTimeOffset, written Nullable`1<System.DateTimeOffset>,
            // so it can also hold no value.
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.StartedAt":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "StartedAt", "System.Nullable`1<System.DateTimeOffset>");
                member.Getter = get_86_GeneratingOverlayControl_StartedAt;
                member.Setter = set_86_GeneratingOverlayControl_StartedAt;
                break;
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.ReferenceBackdrop":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                // ReferenceBackdrop takes an ImageSource. OverlayCornerRadius below takes a
                // CornerRadius, the same structure whose corner members are resolved near the top
                // of this method.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ReferenceBackdrop", "Microsoft.UI.Xaml.Media.ImageSource");
                member.Getter = get_87_GeneratingOverlayControl_ReferenceBackdrop;
                member.Setter = set_87_GeneratingOverlayControl_ReferenceBackdrop;
                break;
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.IsActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsActive", "Boolean");
                member.Getter = get_88_GeneratingOverlayControl_IsActive;
                member.Setter = set_88_GeneratingOverlayControl_IsActive;
                break;
            // Because ReduceMotionOverride is a nullable Boolean, it has three states: true, false
            // or no value. The read-only EffectiveReduceMotion is a plain Boolean with only two.
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.ReduceMotionOverride":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ReduceMotionOverride", "System.Nullable`1<Boolean>");
                member.Getter = get_89_GeneratingOverlayControl_ReduceMotionOverride;
                member.Setter = set_89_GeneratingOverlayControl_ReduceMotionOverride;
                break;
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.OverlayCornerRadius":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "OverlayCornerRadius", "Microsoft.UI.Xaml.CornerRadius");
                member.Getter = get_90_GeneratingOverlayControl_OverlayCornerRadius;
                member.Setter = set_90_GeneratingOverlayControl_OverlayCornerRadius;
                break;
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.EffectiveReduceMotion":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                // EffectiveReduceMotion, CurrentProgress and IsAnimating have Getters only, so
                // markup may read them but cannot assign them through these members.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "EffectiveReduceMotion", "Boolean");
                member.Getter = get_91_GeneratingOverlayControl_EffectiveReduceMotion;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.CurrentProgress":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "CurrentProgress", "Double");
                member.Getter = get_92_GeneratingOverlayControl_CurrentProgress;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.Shared.GeneratingOverlayControl.IsAnimating":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.GeneratingOverlayControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsAnimating", "Boolean");
                member.Getter = get_93_GeneratingOverlayControl_IsAnimating;
                member.SetIsReadOnly();
                break;
            // In PreviewHostControl, IsTransformDragActive, ArmedTransformClipId,
            // IsTimelineMonitor and IsPlaying are read-only, using accessors 94 to 98;
            // PlayheadFrame at 97 is the only settable one. IsPlaying is read-only here but
            // settable on TimelineControl, because each full name carries its own flags.
            case "Dalrenor.App.Controls.PreviewHostControl.IsTransformDragActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.PreviewHostControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsTransformDragActive", "Boolean");
                member.Getter = get_94_PreviewHostControl_IsTransformDragActive;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.PreviewHostControl.ArmedTransformClipId":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.PreviewHostControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ArmedTransformClipId", "String");
                member.Getter = get_95_PreviewHostControl_ArmedTransformClipId;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.PreviewHostControl.IsTimelineMonitor":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.PreviewHostControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsTimelineMonitor", "Boolean");
                member.Getter = get_96_PreviewHostControl_IsTimelineMonitor;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.PreviewHostControl.PlayheadFrame":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.PreviewHostControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "PlayheadFrame", "Int32");
                member.Getter = get_97_PreviewHostControl_PlayheadFrame;
                member.Setter = set_97_PreviewHostControl_PlayheadFrame;
                break;
            case "Dalrenor.App.Controls.PreviewHostControl.IsPlaying":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.PreviewHostControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsPlaying", "Boolean");
                member.Getter = get_98_PreviewHostControl_IsPlaying;
                member.SetIsReadOnly();
                break;
            // Expander's Header, ExpandDirection, HeaderTemplate, HeaderTemplateSelector and
            // IsExpanded, accessors 99 to 103, are settable dependency properties.
            // TemplateSettings at 104 is read-only without the flag, matching the ProgressRing
            // case rather than the InfoBar one.
            case "Microsoft.UI.Xaml.Controls.Expander.Header":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Header", "Object");
                member.SetIsDependencyProperty();
                member.Getter = get_99_Expander_Header;
                member.Setter = set_99_Expander_Header;
                break;
            case "Microsoft.UI.Xaml.Controls.Expander.ExpandDirection":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                // ExpandDirection is typed by the enum of the same short name, so the member name
                // and the type string differ only by namespace.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ExpandDirection", "Microsoft.UI.Xaml.Controls.ExpandDirection");
                member.SetIsDependencyProperty();
                member.Getter = get_100_Expander_ExpandDirection;
                member.Setter = set_100_Expander_ExpandDirection;
                break;
            case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplate":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                member.SetIsDependencyProperty();
                member.Getter = get_101_Expander_HeaderTemplate;
                member.Setter = set_101_Expander_HeaderTemplate;
                break;
            case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplateSelector":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "HeaderTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                member.SetIsDependencyProperty();
                member.Getter = get_102_Expander_HeaderTemplateSelector;
                member.Setter = set_102_Expander_HeaderTemplateSelector;
                break;
            case "Microsoft.UI.Xaml.Controls.Expander.IsExpanded":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_103_Expander_IsExpanded;
                member.Setter = set_103_Expander_IsExpanded;
                break;
            case "Microsoft.UI.Xaml.Controls.Expander.TemplateSettings":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings");
                member.Getter = get_104_Expander_TemplateSettings;
                member.SetIsReadOnly();
                break;
            // SkillsControl.HasUnsavedWork and SettingsControl.HasUnsavedWork share a short name
            // and a shape, read-only Boolean, with accessors 105 and 107.
            // SettingsControl.InitialTab between them, accessor 106, is a settable String.
            case "Dalrenor.App.Controls.SkillsControl.HasUnsavedWork":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.SkillsControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "HasUnsavedWork", "Boolean");
                member.Getter = get_105_SkillsControl_HasUnsavedWork;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.SettingsControl.InitialTab":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.SettingsControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "InitialTab", "String");
                member.Getter = get_106_SettingsControl_InitialTab;
                member.Setter = set_106_SettingsControl_InitialTab;
                break;
            case "Dalrenor.App.Controls.SettingsControl.HasUnsavedWork":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.SettingsControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "HasUnsavedWork", "Boolean");
                member.Getter = get_107_SettingsControl_HasUnsavedWork;
                member.SetIsReadOnly();
                break;
            // The TimelineControl members use accessors 108 to 118. SelectedTransition and
            // SelectedTransitionExpandLinks are read-only, each with a Getter only.
            case "Dalrenor.App.Controls.TimelineControl.SelectedTransition":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                // SelectedTransition wraps TransitionBlockRef in Nullable`1, so its value may be
                // absent.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "SelectedTransition", "System.Nullable`1<Dalrenor.Core.Editing.TransitionBlockRef>");
                member.Getter = get_108_TimelineControl_SelectedTransition;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.TimelineControl.SelectedTransitionExpandLinks":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "SelectedTransitionExpandLinks", "Boolean");
                member.Getter = get_109_TimelineControl_SelectedTransitionExpandLinks;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.TimelineControl.IsPlaying":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsPlaying", "Boolean");
                member.Getter = get_110_TimelineControl_IsPlaying;
                member.Setter = set_110_TimelineControl_IsPlaying;
                break;
            // BeatStore, PlayheadFrame, IsPlaying and PixelsPerFrame are settable without the
            // dependency-property flag. BeatStore takes an object typed
            // Dalrenor.Core.Audio.BeatStore, which has the same short name as the member.
            case "Dalrenor.App.Controls.TimelineControl.BeatStore":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "BeatStore", "Dalrenor.Core.Audio.BeatStore");
                member.Getter = get_111_TimelineControl_BeatStore;
                member.Setter = set_111_TimelineControl_BeatStore;
                break;
            case "Dalrenor.App.Controls.TimelineControl.PlayheadFrame":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "PlayheadFrame", "Int32");
                member.Getter = get_112_TimelineControl_PlayheadFrame;
                member.Setter = set_112_TimelineControl_PlayheadFrame;
                break;
            // LanesHeight, ViewportWidth and MinPixelsPerFrame are read-only Doubles, while
            // PixelsPerFrame, accessor 116, can be set. This method attaches that setter without
            // any range check, and PixelsPerFrame and MinPixelsPerFrame are separate members.
            case "Dalrenor.App.Controls.TimelineControl.LanesHeight":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "LanesHeight", "Double");
                member.Getter = get_113_TimelineControl_LanesHeight;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.TimelineControl.ViewportWidth":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "ViewportWidth", "Double");
                member.Getter = get_114_TimelineControl_ViewportWidth;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.TimelineControl.MinPixelsPerFrame":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "MinPixelsPerFrame", "Double");
                member.Getter = get_115_TimelineControl_MinPixelsPerFrame;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.TimelineControl.PixelsPerFrame":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "PixelsPerFrame", "Double");
                member.Getter = get_116_TimelineControl_PixelsPerFrame;
                member.Setter = set_116_TimelineControl_PixelsPerFrame;
                break;
            // SelectedClipId is a read-only String and SelectedClipIds a read-only IReadOnlySet of
            // String. The singular and plural names are distinct full names with distinct
            // accessors, 117 and 118.
            case "Dalrenor.App.Controls.TimelineControl.SelectedClipId":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "SelectedClipId", "String");
                member.Getter = get_117_TimelineControl_SelectedClipId;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.TimelineControl.SelectedClipIds":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "SelectedClipIds", "System.Collections.Generic.IReadOnlySet`1<String>");
                member.Getter = get_118_TimelineControl_SelectedClipIds;
                member.SetIsReadOnly();
                break;
            // AudioLevelMeterControl and TimelineHeaderBarControl sit in the TimelineChrome
            // namespace, so their keys are longer, but they follow the same read-only Boolean
            // pattern. IsApplyingSliderZoom, accessor 120, is read-only as well.
            case "Dalrenor.App.Controls.TimelineChrome.AudioLevelMeterControl.IsLiveGestureActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineChrome.AudioLevelMeterControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsLiveGestureActive", "Boolean");
                member.Getter = get_119_AudioLevelMeterControl_IsLiveGestureActive;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.TimelineChrome.TimelineHeaderBarControl.IsApplyingSliderZoom":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineChrome.TimelineHeaderBarControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsApplyingSliderZoom", "Boolean");
                member.Getter = get_120_TimelineHeaderBarControl_IsApplyingSliderZoom;
                member.SetIsReadOnly();
                break;
            case "Dalrenor.App.Controls.TimelineChrome.TimelineHeaderBarControl.IsLiveGestureActive":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.TimelineChrome.TimelineHeaderBarControl");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsLiveGestureActive", "Boolean");
                member.Getter = get_121_TimelineHeaderBarControl_IsLiveGestureActive;
                member.SetIsReadOnly();
                break;
            // The declaring type here is Windows.UI.Color, not a Microsoft.UI type, and its full
            // name is what both the lookup and the case labels use. A, R, G and B have both
            // accessors and no dependency-property flag, using accessors 122 to 125.
            case "Windows.UI.Color.A":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                // The type string "Byte" is the short primitive form, so each channel holds a
                // value from 0 to 255 and has its own getter and setter pair.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "A", "Byte");
                member.Getter = get_122_Color_A;
                member.Setter = set_122_Color_A;
                break;
            case "Windows.UI.Color.R":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "R", "Byte");
                member.Getter = get_123_Color_R;
                member.Setter = set_123_Color_R;
                break;
            case "Windows.UI.Color.G":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "G", "Byte");
                member.Getter = get_124_Color_G;
                member.Setter = set_124_Color_G;
                break;
            case "Windows.UI.Color.B":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "B", "Byte");
                member.Getter = get_125_Color_B;
                member.Setter = set_125_Color_B;
                break;
            // The GridLength members are all read-only: Value is a Double, GridUnitType is an
            // enum, and IsAbsolute, IsAuto and IsStar are Booleans, using accessors 126 to 130.
            // With no Setter on any of them, a GridLength can be read through these members but
            // not changed piece by piece.
            case "Microsoft.UI.Xaml.GridLength.Value":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Value", "Double");
                member.Getter = get_126_GridLength_Value;
                member.SetIsReadOnly();
                break;
            case "Microsoft.UI.Xaml.GridLength.GridUnitType":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                // GridUnitType shares its short name with its enum type,
                // Microsoft.UI.Xaml.GridUnitType, just as ExpandDirection does on Expander.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "GridUnitType", "Microsoft.UI.Xaml.GridUnitType");
                member.Getter = get_127_GridLength_GridUnitType;
                member.SetIsReadOnly();
                break;
            case "Microsoft.UI.Xaml.GridLength.IsAbsolute":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsAbsolute", "Boolean");
                member.Getter = get_128_GridLength_IsAbsolute;
                member.SetIsReadOnly();
                break;
            case "Microsoft.UI.Xaml.GridLength.IsAuto":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsAuto", "Boolean");
                member.Getter = get_129_GridLength_IsAuto;
                member.SetIsReadOnly();
                break;
            case "Microsoft.UI.Xaml.GridLength.IsStar":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.GridLength");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsStar", "Boolean");
                member.Getter = get_130_GridLength_IsStar;
                member.SetIsReadOnly();
                break;
            // Duration.HasTimeSpan and TimeSpan are read-only, accessors 131 and 132. The type
            // string "TimeSpan" is the short form, like "Boolean" and "Double", and since the
            // member is also named TimeSpan, the name and type string coincide here.
            case "Microsoft.UI.Xaml.Duration.HasTimeSpan":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Duration");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "HasTimeSpan", "Boolean");
                member.Getter = get_131_Duration_HasTimeSpan;
                member.SetIsReadOnly();
                break;
            case "Microsoft.UI.Xaml.Duration.TimeSpan":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Duration");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "TimeSpan", "TimeSpan");
                member.Getter = get_132_Duration_TimeSpan;
                member.SetIsReadOnly();
                break;
            // WindowPopout.KeepInWindow is attachable with target DependencyObject, the broadest
            // target in this method, so it applies to any DependencyObject rather than only
            // UIElement as Motion.Fade does. It is a Boolean with both accessors and no
            // dependency-property flag.
            case "Dalrenor.App.Controls.Shared.WindowPopout.KeepInWindow":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.WindowPopout");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "KeepInWindow", "Boolean");
                // The target type string is a full name, Microsoft.UI.Xaml.DependencyObject, in
                // the same form as the declaring type names passed to GetXamlTypeByName.
                member.SetTargetTypeName("Microsoft.UI.Xaml.DependencyObject");
                member.SetIsAttachable();
                member.Getter = get_133_WindowPopout_KeepInWindow;
                member.Setter = set_133_WindowPopout_KeepInWindow;
                break;
            // MenuGlyph.Foreground takes a Brush and Kind takes a MenuGlyphKind; both are settable
            // dependency properties, accessors 134 and 135.
            case "Dalrenor.App.Controls.Shared.MenuGlyph.Foreground":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.MenuGlyph");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Foreground", "Microsoft.UI.Xaml.Media.Brush");
                member.SetIsDependencyProperty();
                member.Getter = get_134_MenuGlyph_Foreground;
                member.Setter = set_134_MenuGlyph_Foreground;
                break;
            case "Dalrenor.App.Controls.Shared.MenuGlyph.Kind":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.Shared.MenuGlyph");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Kind", "Dalrenor.App.Controls.Shared.MenuGlyphKind");
                member.SetIsDependencyProperty();
                member.Getter = get_135_MenuGlyph_Kind;
                member.Setter = set_135_MenuGlyph_Kind;
                break;
            // The GridResizeThumb members, accessors 136 to 141, are all settable dependency
            // properties. MinSize and MaxSize are Doubles, Orientation uses the library
            // Orientation enum, and Invert is a Boolean. This method does not check MinSize
            // against MaxSize; they are independent members.
            case "Dalrenor.App.Controls.GridResizeThumb.MinSize":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.GridResizeThumb");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "MinSize", "Double");
                member.SetIsDependencyProperty();
                member.Getter = get_136_GridResizeThumb_MinSize;
                member.Setter = set_136_GridResizeThumb_MinSize;
                break;
            case "Dalrenor.App.Controls.GridResizeThumb.MaxSize":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.GridResizeThumb");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "MaxSize", "Double");
                member.SetIsDependencyProperty();
                member.Getter = get_137_GridResizeThumb_MaxSize;
                member.Setter = set_137_GridResizeThumb_MaxSize;
                break;
            case "Dalrenor.App.Controls.GridResizeThumb.Orientation":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.GridResizeThumb");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Orientation", "Microsoft.UI.Xaml.Controls.Orientation");
                member.SetIsDependencyProperty();
                member.Getter = get_138_GridResizeThumb_Orientation;
                member.Setter = set_138_GridResizeThumb_Orientation;
                break;
            case "Dalrenor.App.Controls.GridResizeThumb.Invert":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.GridResizeThumb");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Invert", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_139_GridResizeThumb_Invert;
                member.Setter = set_139_GridResizeThumb_Invert;
                break;
            case "Dalrenor.App.Controls.GridResizeThumb.TargetColumn":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.GridResizeThumb");
                // TargetColumn and TargetRow take definition objects rather than indexes, so the
                // thumb is given a specific ColumnDefinition or RowDefinition instance.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "TargetColumn", "Microsoft.UI.Xaml.Controls.ColumnDefinition");
                member.SetIsDependencyProperty();
                member.Getter = get_140_GridResizeThumb_TargetColumn;
                member.Setter = set_140_GridResizeThumb_TargetColumn;
                break;
            case "Dalrenor.App.Controls.GridResizeThumb.TargetRow":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Dalrenor.App.Controls.GridResizeThumb");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "TargetRow", "Microsoft.UI.Xaml.Controls.RowDefinition");
                member.SetIsDependencyProperty();
                member.Getter = get_141_GridResizeThumb_TargetRow;
                member.Setter = set_141_GridResizeThumb_TargetRow;
                break;
            // The TreeViewNode members use accessors 142 to 148. Children is a read-only IList of
            // TreeViewNode, so the collection itself cannot be replaced through this member.
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                member.Getter = get_142_TreeViewNode_Children;
                member.SetIsReadOnly();
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                // Content is typed Object and is a settable dependency property. It is one of only
                // three writable TreeViewNode members here, with HasUnrealizedChildren and
                // IsExpanded.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Content", "Object");
                member.SetIsDependencyProperty();
                member.Getter = get_143_TreeViewNode_Content;
                member.Setter = set_143_TreeViewNode_Content;
                break;
            // Depth and HasChildren are flagged as dependency properties and also read-only, like
            // InfoBar.TemplateSettings. The getter is the only accessor, and SetIsReadOnly follows
            // it.
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Depth", "Int32");
                member.SetIsDependencyProperty();
                member.Getter = get_144_TreeViewNode_Depth;
                member.SetIsReadOnly();
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "HasChildren", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_145_TreeViewNode_HasChildren;
                member.SetIsReadOnly();
                break;
            // HasUnrealizedChildren is settable but not flagged, whereas IsExpanded next to it is
            // a settable dependency property, so both shapes sit side by side on the same type.
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                member.Getter = get_146_TreeViewNode_HasUnrealizedChildren;
                member.Setter = set_146_TreeViewNode_HasUnrealizedChildren;
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                member.SetIsDependencyProperty();
                member.Getter = get_147_TreeViewNode_IsExpanded;
                member.Setter = set_147_TreeViewNode_IsExpanded;
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                _ = (global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                // Parent is typed by the same full name as its declaring type and, like Children,
                // has only a Getter: get_148, the last accessor number.
                member = new global::Dalrenor.App.Dalrenor_App_XamlTypeInfo.XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                member.Getter = get_148_TreeViewNode_Parent;
                member.SetIsReadOnly();
                break;
            }
            // Reached after a matched branch's break or when no label matched. In the second case
            // member is still null, so asking for "Microsoft.UI.Xaml.Thickness.Width" returns null
            // rather than throwing.
            return member;
        }
    }
}
