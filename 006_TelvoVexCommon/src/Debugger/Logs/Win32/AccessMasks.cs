using System;

namespace TelvoVex.Common.Debugger.Logs.Win32
{
    // Access rights as the Windows SDK names them (winnt.h, winsvc.h, ntdef). Each object's mask
    // holds its specific rights only; TraceResolver pairs it with StandardAccessMask for the
    // standard and generic bits, so no name appears twice.

    [Flags]
    public enum StandardAccessMask : uint
    {
        DELETE = 0x00010000,
        READ_CONTROL = 0x00020000,
        WRITE_DAC = 0x00040000,
        WRITE_OWNER = 0x00080000,
        SYNCHRONIZE = 0x00100000,
        ACCESS_SYSTEM_SECURITY = 0x01000000,
        MAXIMUM_ALLOWED = 0x02000000,
        GENERIC_ALL = 0x10000000,
        GENERIC_EXECUTE = 0x20000000,
        GENERIC_WRITE = 0x40000000,
        GENERIC_READ = 0x80000000
    }

    [Flags]
    public enum EventAccessMask : uint
    {
        EVENT_QUERY_STATE = 0x0001,
        EVENT_MODIFY_STATE = 0x0002
    }

    [Flags]
    public enum FileAccessMask : uint
    {
        FILE_READ_DATA = 0x0001,
        FILE_WRITE_DATA = 0x0002,
        FILE_APPEND_DATA = 0x0004,
        FILE_READ_EA = 0x0008,
        FILE_WRITE_EA = 0x0010,
        FILE_EXECUTE = 0x0020,
        FILE_DELETE_CHILD = 0x0040,
        FILE_READ_ATTRIBUTES = 0x0080,
        FILE_WRITE_ATTRIBUTES = 0x0100
    }

    [Flags]
    public enum KeyAccessMask : uint
    {
        KEY_QUERY_VALUE = 0x0001,
        KEY_SET_VALUE = 0x0002,
        KEY_CREATE_SUB_KEY = 0x0004,
        KEY_ENUMERATE_SUB_KEYS = 0x0008,
        KEY_NOTIFY = 0x0010,
        KEY_CREATE_LINK = 0x0020,
        KEY_WOW64_64KEY = 0x0100,
        KEY_WOW64_32KEY = 0x0200
    }

    [Flags]
    public enum MutantAccessMask : uint
    {
        MUTANT_QUERY_STATE = 0x0001
    }

    [Flags]
    public enum ProcessAccessMask : uint
    {
        PROCESS_TERMINATE = 0x0001,
        PROCESS_CREATE_THREAD = 0x0002,
        PROCESS_SET_SESSIONID = 0x0004,
        PROCESS_VM_OPERATION = 0x0008,
        PROCESS_VM_READ = 0x0010,
        PROCESS_VM_WRITE = 0x0020,
        PROCESS_DUP_HANDLE = 0x0040,
        PROCESS_CREATE_PROCESS = 0x0080,
        PROCESS_SET_QUOTA = 0x0100,
        PROCESS_SET_INFORMATION = 0x0200,
        PROCESS_QUERY_INFORMATION = 0x0400,
        PROCESS_SUSPEND_RESUME = 0x0800,
        PROCESS_QUERY_LIMITED_INFORMATION = 0x1000,
        PROCESS_SET_LIMITED_INFORMATION = 0x2000
    }

    [Flags]
    public enum SectionAccessMask : uint
    {
        SECTION_QUERY = 0x0001,
        SECTION_MAP_WRITE = 0x0002,
        SECTION_MAP_READ = 0x0004,
        SECTION_MAP_EXECUTE = 0x0008,
        SECTION_EXTEND_SIZE = 0x0010,
        SECTION_MAP_EXECUTE_EXPLICIT = 0x0020
    }

    [Flags]
    public enum SemaphoreAccessMask : uint
    {
        SEMAPHORE_QUERY_STATE = 0x0001,
        SEMAPHORE_MODIFY_STATE = 0x0002
    }

    [Flags]
    public enum ThreadAccessMask : uint
    {
        THREAD_TERMINATE = 0x0001,
        THREAD_SUSPEND_RESUME = 0x0002,
        THREAD_ALERT = 0x0004,
        THREAD_GET_CONTEXT = 0x0008,
        THREAD_SET_CONTEXT = 0x0010,
        THREAD_SET_INFORMATION = 0x0020,
        THREAD_QUERY_INFORMATION = 0x0040,
        THREAD_SET_THREAD_TOKEN = 0x0080,
        THREAD_IMPERSONATE = 0x0100,
        THREAD_DIRECT_IMPERSONATION = 0x0200,
        THREAD_SET_LIMITED_INFORMATION = 0x0400,
        THREAD_QUERY_LIMITED_INFORMATION = 0x0800,
        THREAD_RESUME = 0x1000
    }

    [Flags]
    public enum ServiceAccessMask : uint
    {
        SERVICE_QUERY_CONFIG = 0x0001,
        SERVICE_CHANGE_CONFIG = 0x0002,
        SERVICE_QUERY_STATUS = 0x0004,
        SERVICE_ENUMERATE_DEPENDENTS = 0x0008,
        SERVICE_START = 0x0010,
        SERVICE_STOP = 0x0020,
        SERVICE_PAUSE_CONTINUE = 0x0040,
        SERVICE_INTERROGATE = 0x0080,
        SERVICE_USER_DEFINED_CONTROL = 0x0100
    }

    [Flags]
    public enum ServiceControlManagerAccessMask : uint
    {
        SC_MANAGER_CONNECT = 0x0001,
        SC_MANAGER_CREATE_SERVICE = 0x0002,
        SC_MANAGER_ENUMERATE_SERVICE = 0x0004,
        SC_MANAGER_LOCK = 0x0008,
        SC_MANAGER_QUERY_LOCK_STATUS = 0x0010,
        SC_MANAGER_MODIFY_BOOT_CONFIG = 0x0020
    }
}
