/*
 * Defines numeric identifiers for diagnostic and description messages, and turns one into display
 * text by passing its integer value to a shared message reader. Text comes back in the current UI
 * culture where available.
 */
using System.Security;

namespace PelvaZa.Core
{
    public class MessageTable
    {
        /// <summary>
        /// Each member's numeric value is the Id whose text is looked up, so inserting or
        /// reordering members changes which text every later member shows.
        /// </summary>
        public enum Messages: int
        {
            Null = 0,
            UnresolvedTypeDef,
            UnresolvedParent,
            InvalidClassLayout,
            InvalidVisibility,
            InvalidDeclSecurityAction,
            InvalidImplementation,
            UnresolvedFile,
            UnresolvedField,
            InvalidFieldInit,
            UnresolvedExtendsTypeRef,
            InvalidMemberForwarded,
            UnresolvedImportScope,
            UnresolvedInterface,
            UnresolvedResourceImpl,
            InvalidPropertySig,
            InvalidMethodImpl,
            InvalidILOperand,
            InvalidGenericParamConstraint,
            InvalidGenericTypeInstantiation,
            /// <summary>
            /// The explicit 21 leaves 20 unassigned, since the member before it is 19; later
            /// members count up from here, so InvalidILAddress is 22.
            /// </summary>
            AlreadyLoaded = 21,
            InvalidILAddress,
            UnrecognizedMethodAddl,
            InvalidPE,
            InvalidSignature,
            NotCLR,
            MissingReference,
            InvalidCustomAttrib,
            InvalidHeapOffset,
            MultipleNestedClasses,
            InvalidMetadata,
            InvalidSEH,
            InvalidToken,
            InvalidRid,
            MetadataTableLoc,
            ILLoc,
            AlreadyProcessed,
            CompressError,
            NativeResources,
            InvalidVTableFixups,
            UnsupportedExports,
            UnsupportedTls,
            InvalidRelocs,
            UnsupportedNativeSEH,
            BadStackState,
            InvalidOperand,
            ResourcesError,
            DescNativeExe32,
            DescNativeDll32,
            DescManagedExe32,
            DescManagedDll32,
            DescManagedResourceDll32,
            DescGraphic,
            DescConfig,
            DescUnknown
        }

        /// <summary>
        /// The enum is cast to its integer value, and that integer is the only thing the lookup
        /// receives.
        /// </summary>
        public static string GetMessage(Messages msg)
        {
            return  Global.MessageTableReader.GetMessage((int)msg);
        }

    }
}
