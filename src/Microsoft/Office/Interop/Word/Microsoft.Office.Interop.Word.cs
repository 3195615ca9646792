/*
 * Declares just enough of the Word COM object model for managed code to reach a running Word
 * application: the application's name, its document collection, its active printer and Quit, plus
 * Documents.Open for loading a file. Both interfaces carry ComImport, Guid and TypeIdentifier, so
 * the runtime can treat them as equivalent to the same COM types declared elsewhere. Calls go
 * through IDispatch using the DispId on each member.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Implements IEnumerable, so the collection of open documents can be walked with foreach.
    /// </summary>
    [ComImport]
    [DefaultMember("Item")]
    [Guid("0002096C-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface Documents : IEnumerable
    {
        /// <summary>
        /// Every argument is a ref object marshalled as a VARIANT, and all but FileName are
        /// Optional, so C# callers may leave the rest out.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(19)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Document Open([In][MarshalAs(UnmanagedType.Struct)] ref object FileName, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object ConfirmConversions, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object ReadOnly, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object AddToRecentFiles, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object PasswordDocument, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object PasswordTemplate, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object Revert, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object WritePasswordDocument, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object WritePasswordTemplate, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object Format, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object Encoding, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object Visible, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object OpenAndRepair, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object DocumentDirection, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object NoEncodingDialog, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object XMLTransform);
    }

	/// <summary>
	/// DefaultMember names Name, which has DispId 0, the member IDispatch treats as the object's
	/// default value.
	/// </summary>
	[ComImport]
	[DefaultMember("Name")]
	[Guid("00020970-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	public interface _Application
	{
		[DispId(0)]
		string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[DispId(6)]
		Documents Documents
		{
			// Marshalled as an interface pointer, giving the Documents collection used to call
			// Open.
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(6)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(66)]
		string ActivePrinter
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(66)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			// Setting the property passes the new name to Word as a BSTR.
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(66)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// The three optional VARIANT arguments may all be left out, in which case Word uses its
		/// own defaults.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1105)]
		void Quit([In][Optional][MarshalAs(UnmanagedType.Struct)] ref object SaveChanges, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object OriginalFormat, [In][Optional][MarshalAs(UnmanagedType.Struct)] ref object RouteDocument);
	}
}
