/*
 * Describes, for each listed class, which WinRT interfaces its managed objects expose to native
 * code. Each type implements C#/WinRT's IWinRTExposedTypeDetails, and GetExposedInterfaces returns
 * ComInterfaceEntry pairs that join an interface IID to the vtable forwarding native calls into
 * the managed object. ComWrappers uses these lists when it builds the COM wrapper for a window,
 * page, app or XAML metadata object handed to the XAML framework. The types share no state, each
 * call builds a fresh array, and native code cannot obtain an interface that is left out of a
 * list.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ABI.System.Collections.Generic;
using ABI.Microsoft.UI.Xaml.Interop;
using ABI.System;
namespace WinRT.PrintAlign_WinUIVtableClasses
{
    /// <summary>
    /// The main window exposes only IComponentConnector, through which XAML loading hands named
    /// elements and event hookups back to the window.
    /// </summary>
    [Obsolete("This type is not meant to be used by user code.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class PrintAlign_WinUI_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Returns a new array on every call, so one caller's result is never shared with later
        /// calls.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // The IID identifies the interface when native code queries for it, and the
                    // vtable pointer supplies the method table that routes those calls to the
                    // managed implementation.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes the page's override interfaces so the XAML framework can call the page's overridable
    /// methods, plus the composition interfaces and IComponentConnector.
    /// </summary>
    [Obsolete("This type is not meant to be used by user code.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class PrintAlign_WinUI_MainPageWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // Each level of the page's base chain (UIElement, FrameworkElement, Control,
                    // Page) has its own override interface, so each needs its own entry; dropping
                    // one leaves native code unable to reach that level's managed overrides.
                    IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // The IAnimationObject and IVisualElement entries let composition code animate
                    // the page and reach its underlying visual.
                    IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // IVisualElement2 is a separate interface from IVisualElement, so both are
                    // listed.
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // As with the main window, IComponentConnector lets XAML loading wire up the
                    // page's named elements and events.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes IXamlType for the base-type descriptor, so the XAML parser can query it as a type
    /// description.
    /// </summary>
    [Obsolete("This type is not meant to be used by user code.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class PrintAlign_WinUI_PrintAlign_WinUI_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes IApplicationOverrides, through which the framework calls managed overrides such as
    /// OnLaunched, and IXamlMetadataProvider, through which it asks the app object to resolve XAML
    /// types.
    /// </summary>
    [Obsolete("This type is not meant to be used by user code.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class PrintAlign_WinUI_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // The same IXamlMetadataProvider interface is also the only entry of the
                    // separate metadata provider type below.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes only IXamlMetadataProvider, the interface the XAML framework queries for type
    /// information.
    /// </summary>
    [Obsolete("This type is not meant to be used by user code.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class PrintAlign_WinUI_PrintAlign_WinUI_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// Exposes IXamlMember so each member descriptor can answer the parser's property lookups
    /// through native calls.
    /// </summary>
    [Obsolete("This type is not meant to be used by user code.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class PrintAlign_WinUI_PrintAlign_WinUI_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
