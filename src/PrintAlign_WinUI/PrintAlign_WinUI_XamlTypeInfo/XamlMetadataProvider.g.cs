#pragma warning disable 1591

namespace PrintAlign_WinUI.PrintAlign_WinUI_XamlTypeInfo
{
    using global::System;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.PrintAlign_WinUIVtableClasses.PrintAlign_WinUI_PrintAlign_WinUI_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private global::PrintAlign_WinUI.PrintAlign_WinUI_XamlTypeInfo.XamlTypeInfoProvider _provider;

        private global::PrintAlign_WinUI.PrintAlign_WinUI_XamlTypeInfo.XamlTypeInfoProvider Provider => 
            _provider ?? (_provider = new global::PrintAlign_WinUI.PrintAlign_WinUI_XamlTypeInfo.XamlTypeInfoProvider());
            
        [global::Windows.Foundation.Metadata.DefaultOverload]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return this.Provider.GetXamlTypeByType(type);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return this.Provider.GetXamlTypeByName(fullName);
        }

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }
}
