#region Using Directives


#endregion

namespace PelvaZa
{
    /// <summary>
    /// Defines all the different corresponding states for the virtual machine.
    /// </summary>
    public enum VmState
    {
        /// <summary>
        /// The virtual machine has not been initialized.
        /// </summary>
        PreInit = 0,

        /// <summary>
        /// The virtual machine is idle and awaiting instructions or is being initialized.
        /// </summary>
        Idle,

        /// <summary>
        /// The virtual machine is running and managing executable sessions.
        /// </summary>
        Running,

        /// <summary>
        /// The virtual machine is in a paused state.
        /// </summary>
        Paused,

        /// <summary>
        /// The virtual machine is in the process of exiting.
        /// </summary>
        Stopping,

        /// <summary>
        /// The virtual machine has been disposed.
        /// </summary>
        Disposed
    }
}
