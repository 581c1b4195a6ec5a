/*
 * COM interop declarations for the Windows Shell folder objects, each bound by its Guid and called
 * through dispatch IDs. Folder gives a title, looks up an item by file name and returns a column's
 * display text for an item. FolderItem exposes the item name. FolderItem2 adds lookup of an
 * extended property by its canonical name, returning the raw variant value. TypeIdentifier marks
 * the interfaces as embedded types, matched to the real COM types by Guid.
 */
namespace Shell32
{
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[
		DefaultMember("Title"),
		Guid("BBCBDE60-C3FF-11CE-8350-444553540000")
	]
	[ComImport]
	[TypeIdentifier]
	public interface Folder
	{
		[DispId(0)]
		string Title {
			[DispId(0)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[DispId(1610743813)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		FolderItem ParseName([In, MarshalAs(UnmanagedType.BStr)] string bName);

		/// <summary>
		/// vItem is marshalled as a VARIANT, so a FolderItem can be passed in, and iColumn picks
		/// the detail column.
		/// </summary>
		[DispId(1610743817)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetDetailsOf([In, MarshalAs(UnmanagedType.Struct)] object vItem, [In] int iColumn);
	}

	[
		DefaultMember("Name"),
		Guid("FAC32C80-CBE4-11CE-8350-444553540000")
	]
	[ComImport]
	[TypeIdentifier]
	public interface FolderItem
	{
		[DispId(0)]
		string Name {
			[DispId(0)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(0)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
	}

	[
		DefaultMember("Name"),
		Guid("EDC817AA-92B8-11D1-B075-00C04FC33AA5"),
	]
	[ComImport]
	[TypeIdentifier]
	public interface FolderItem2 : FolderItem
	{
		/// <summary>
		/// ComImport interfaces do not take their base interface's members into their own layout,
		/// so Name is declared again here with the same DispId.
		/// </summary>
		[DispId(0)]
		new string Name {
			[DispId(0)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(0)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// Returns whatever VARIANT the shell holds for the property, so callers must convert the
		/// object themselves.
		/// </summary>
		[DispId(1610809345)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Struct)]
		object ExtendedProperty([In, MarshalAs(UnmanagedType.BStr)] string bstrPropName);
	}
}
