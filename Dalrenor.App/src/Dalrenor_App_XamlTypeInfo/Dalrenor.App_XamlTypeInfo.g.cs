#pragma warning disable 1591

namespace Dalrenor.App.Dalrenor_App_XamlTypeInfo
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Text.RegularExpressions;
    using global::Windows.UI.Xaml;
    using global::Windows.UI.Xaml.Automation;
    using global::Windows.UI.Xaml.Automation.Peers;
    using global::Windows.UI.Xaml.Controls;
    using global::Windows.UI.Xaml.Controls.Primitives;
    using global::Windows.UI.Xaml.Data;
    using global::Windows.UI.Xaml.Documents;
    using global::Windows.UI.Xaml.Input;
    using global::Windows.UI.Xaml.Interop;
    using global::Windows.UI.Xaml.Markup;
    using global::Windows.UI.Xaml.Media;
    using global::Windows.UI.Xaml.Media.Animation;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PartialXamlBuildTask","1.0.0.0")]
    internal delegate void Setter(object instance, object value);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PartialXamlBuildTask","1.0.0.0")]
    internal delegate object Getter(object instance);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PartialXamlBuildTask","1.0.0.0")]
    internal delegate object Activator();

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PartialXamlBuildTask","1.0.0.0")]
    internal delegate object CreateFromStringMethod(string args);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PartialXamlBuildTask","1.0.0.0")]
    internal delegate void AddToDictionary(object instance, object key, object item);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PartialXamlBuildTask","1.0.0.0")]
    internal delegate void AddToCollection(object instance, object item);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PartialXamlBuildTask","1.0.0.0")]
    internal delegate object BoxInstanceMethod(object instance);

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PartialXamlBuildTask","1.0.0.0")]
    internal delegate void StaticInitializer();
}
#pragma warning restore 1591
