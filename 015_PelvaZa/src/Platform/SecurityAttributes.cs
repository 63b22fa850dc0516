#region Using Directives

using System;
using System.Runtime.InteropServices;

#endregion

namespace PelvaZa.Platform
{
    /// <summary>
    /// Contains the security descriptor for an object and specifies whether the retrieved handle is inheritable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SecurityAttributes
    {
        /// <summary>
        /// The size of this structure, in bytes. 
        /// </summary>
        public int length;

        /// <summary>
        /// A pointer to a SD(Security Descriptor) structure that controls access to the object. 
        /// If this member is NULL, the object gets a default security descriptor. 
        /// The target file system must support security on files and directories for this member to have an effect on them.
        /// </summary>
        public IntPtr secDescriptor;

        /// <summary>
        /// A Boolean value that specifies whether the returned handle is inherited when a new process is created. 
        /// </summary>
        public int inheritHandle;
    }
}
