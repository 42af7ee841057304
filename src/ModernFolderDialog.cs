/*
 * Shows the shell's Common Item Dialog in folder-picking mode through hand-declared COM
 * interfaces, and returns the chosen file-system path. Pick creates the coclass and casts it to
 * IFileDialog. It adds the folder options, shows the dialog modally over the owner window, then
 * reads the result item's path. A cancel or any failure comes back as null.
 */
using System;
using System.Runtime.InteropServices;

namespace TorleRel
{
    /// <summary>
    /// A folder picker that uses the Windows Vista/7/10/11 "Common Item Dialog", the modern
    /// Explorer-style dialog, instead of the classic WinForms FolderBrowserDialog.
    /// </summary>
    internal static partial class ModernFolderDialog
    {
        /// <summary>
        /// Flags ORed into the dialog's current options: pick folders instead of files, accept only
        /// file-system items, and require the chosen path to exist.
        /// </summary>
        private const uint FOS_PICKFOLDERS     = 0x00000020;
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        private const uint FOS_PATHMUSTEXIST   = 0x00000800;
        /// <summary>
        /// Display-name form passed to GetDisplayName so the result comes back as a plain
        /// file-system path.
        /// </summary>
        private const uint SIGDN_FILESYSPATH   = 0x80058000;

        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            /// <summary>
            /// Members must follow the COM vtable order, because calls go by slot position and not
            /// by name. The parameterless entries only hold places so that Show, GetOptions,
            /// SetOptions, SetTitle and GetResult land on their slots, and removing or reordering
            /// any entry shifts every call after it. PreserveSig keeps Show's HRESULT as its return
            /// value instead of turning a failure into an exception.
            /// </summary>
            [PreserveSig] int Show([In] IntPtr parent);
            void SetFileTypes();
            void SetFileTypeIndex();
            void GetFileTypeIndex();
            void Advise();
            void Unadvise();
            void SetOptions([In] uint fos);
            void GetOptions(out uint fos);
            void SetDefaultFolder();
            void SetFolder();
            void GetFolder();
            void GetCurrentSelection();
            void SetFileName();
            void GetFileName();
            void SetTitle([In, MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel();
            void SetFileNameLabel();
            void GetResult(out IShellItem ppsi);
            void AddPlace();
            void SetDefaultExtension();
            void Close();
            void SetClientGuid();
            void ClearClientData();
            void SetFilter();
        }

        [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            /// <summary>
            /// Same slot rule: only GetDisplayName is called, and the other entries keep it at its
            /// position.
            /// </summary>
            void BindToHandler();
            void GetParent();
            void GetDisplayName([In] uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes();
            void Compare();
        }

        /// <summary>The Common Item Dialog's FileOpenDialog coclass; created through COM and
        /// cast to IFileDialog.</summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogClass
        {
        }

        /// <summary>Runs the Common Item Dialog folder picker. Returns the chosen folder, or null
        /// if the user cancels or the dialog fails.</summary>
        public static string Pick(string title, IntPtr owner)
        {
            IFileDialog dlg = null;
            try
            {
                dlg = (IFileDialog)(object)new FileOpenDialogClass();

                uint opts;
                // Reading the options first keeps the dialog's defaults and only adds the three
                // flags.
                dlg.GetOptions(out opts);
                dlg.SetOptions(opts | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);

                if (!string.IsNullOrEmpty(title))
                {
                    dlg.SetTitle(title);
                }

                int hr = dlg.Show(owner);
                if (hr < 0)
                {
                    return null; // cancelled (ERROR_CANCELLED) or failed
                }

                IShellItem item;
                dlg.GetResult(out item);

                string path;
                item.GetDisplayName(SIGDN_FILESYSPATH, out path);
                // The item is released as soon as its path is read; the dialog itself is released
                // in finally on every way out.
                Marshal.ReleaseComObject(item);
                return path;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (dlg != null)
                {
                    Marshal.ReleaseComObject(dlg);
                }
            }
        }
    }
}
