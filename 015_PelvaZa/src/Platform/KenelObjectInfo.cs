/*
 * Reads a kernel object's granted access mask, handle count and reference count through
 * NtQueryObject with the basic information class, and exposes them as read-only properties.
 * GetInfo is the only way to get an instance, and it returns null when the query fails, so callers
 * must check the result before reading the counts.
 */
using System;
using System.Runtime.InteropServices;

namespace PelvaZa.Platform {
	public class KenelObjectInfo
	{
		[DllImport("ntdll.dll", SetLastError = true)]
		private static extern uint NtQueryObject(IntPtr handle, ObjectInformationClass infoType,
			ref ObjectBasicInformation info, uint length, out uint resultLength);
		
		private uint  _accessFlags;
		private int _cHandles;
		private int _cRefCount;

		public uint AccessFlags => _accessFlags;
		public int HandleCount => _cHandles;
		public int RefCount => _cRefCount;

		public static KenelObjectInfo GetInfo(IntPtr h)
		{
			ObjectBasicInformation basicInfo = new ObjectBasicInformation();
			uint cbNeeded;
			// A status of zero means success and any other status gives null; the length passed is
			// the marshalled size of the struct, and the unsigned counts are cast to int.
			return NtQueryObject(h, ObjectInformationClass.ObjectBasicInformation, ref basicInfo, 
				(uint)Marshal.SizeOf(basicInfo), out cbNeeded) == 0
				? new KenelObjectInfo(basicInfo.AccessMask, (int)basicInfo.HandleCount, (int)basicInfo.ReferenceCount)
				: null;
		}
		
		private  KenelObjectInfo(uint accessFlags, int cHandles, int cRefCount)
		{
			_accessFlags = accessFlags;
			_cHandles = cHandles;
			_cRefCount = cRefCount;
		}
		private struct ObjectBasicInformation // information class 0
		{
			public uint Attributes;
			public uint AccessMask;
			public uint HandleCount;
			public uint ReferenceCount;
			public uint PagedPoolQuota;
			public uint NonPagedPoolQuota;
			public uint Reserved1;
			public uint Reserved2;
			public uint Reserved3;
			public uint NameInformationLength;
			public uint TypeInformationLength;
			public uint SecurityDescriptorLength;
			public ulong CreateTime;
		}
		
		/// <summary>
		/// Members take values from zero in declaration order, and only the first is used here.
		/// </summary>
		public enum ObjectInformationClass
		{
			ObjectBasicInformation, // 0
			ObjectNameInformation, // 1
			ObjectTypeInformation, // 2
			ObjectAllInformation, // 3
			ObjectDataInformation, // 4
			
		}

  }
}
