/*
 * Registers two type lookups with the WinRT ComWrappers support when the module loads, so that
 * List<IAgentTool> and ReadOnlyCollection<IAgentTool> are exposed to WinRT as bindable vectors.
 * These two types are the ones behind ToolRegistry.Tools. Both lookups match by the type's
 * ToString text and return null for any other type.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System;
using WinRT;

namespace WinRT.BrateTix_AiGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// ModuleInitializer runs this once before any other code in the module, so the lookups are
        /// in place before either collection is handed to WinRT.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        private static ComWrappers.ComInterfaceEntry[] LookupVtableEntries(Type type)
        {
            var typeString = type.ToString();
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[BrateTix.Ai.Tools.IAgentTool]" ||
                typeString == "System.Collections.Generic.List`1[BrateTix.Ai.Tools.IAgentTool]")
            {
                // Both matching collection types get the same two entries: the non-generic IList
                // and IEnumerable projections.
                return
                [
                    new ComWrappers.ComInterfaceEntry
                    {
                        IID = ABI.System.Collections.IListMethods.IID,
                        Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr
                    },
                    new ComWrappers.ComInterfaceEntry
                    {
                        IID = ABI.System.Collections.IEnumerableMethods.IID,
                        Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr
                    },
                ];
            }
            return null;
        }

        private static string LookupRuntimeClassName(Type type)
        {
            var typeString = type.ToString();
            if (typeString == "System.Collections.ObjectModel.ReadOnlyCollection`1[BrateTix.Ai.Tools.IAgentTool]" ||
                typeString == "System.Collections.Generic.List`1[BrateTix.Ai.Tools.IAgentTool]")
            {
                // Reporting this class name pairs with the IList entry above, so both matching
                // types present as a bindable vector.
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }
            return null;
        }
    }
}
