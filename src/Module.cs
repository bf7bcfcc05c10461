/*
 * Collects helpers and native entry points that connect managed callers to an unmanaged MFC/ATL
 * imaging application. The managed helpers convert integer image types to PixelFormat values and
 * back, release GC handles and images, and initialise critical sections while reporting failure as
 * an HRESULT. The externs cover C runtime allocation, Win32 memory, window and string-conversion
 * calls, ATL string operations, and image, undo and document routines. Other code calls these
 * externs directly. The class keeps no state of its own; AfxGetApp only reads through the
 * structure that AfxGetModuleState returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using MiraTo.Imaging;
using EdgeLink;
using ATL;

unsafe class Module {
    /// <summary>
    /// The out-of-memory NTSTATUS is compared with the caught exception code; the two HRESULTs are
    /// what InitCriticalSection returns in its place.
    /// </summary>
    private const int STATUS_NO_MEMORY = unchecked((int) 0xC0000017);
    private const int E_OUTOFMEMORY = unchecked((int) 0x8007000E);
    private const int E_FAIL = unchecked((int) 0x80004005);

    /// <summary>
    /// Treats the module state as an array of pointers and returns the entry at index 1, one
    /// pointer size from the start, cast to CWinApp*; the slot is returned as read, with no check.
    /// </summary>
    public static CWinApp* AfxGetApp() => ((CWinApp**) AfxGetModuleState())[1];

    /// <summary>
    /// Several codes share a format: both 0 and 7–8 give Index1, 2 and 3 give Palette8, 4–6 give
    /// A1bppIndexed and 10–12 give RGB888. Any other value, including negatives and 13 upward,
    /// throws NotSupportedException.
    /// </summary>
    public static PixelFormat GetPixelFormat(int imgType) {
        return imgType switch {
            0 => PixelFormat.Index1,
            1 => PixelFormat.Gray8,
            2 or 3 => PixelFormat.Palette8,
            4 or 5 or 6 => PixelFormat.A1bppIndexed,
            7 or 8 => PixelFormat.Index1,
            9 => PixelFormat.Palette16,
            10 or 11 or 12 => PixelFormat.RGB888,
            _ => throw new NotSupportedException(),
        };
    }

    /// <summary>
    /// Returns one code per format, so a round trip through GetPixelFormat keeps only that code.
    /// For example, GetPixelFormat(8) is Index1 and GetImageType(Index1) is 0, while 4 comes back
    /// as 6. PixelFormat values other than these six throw NotSupportedException.
    /// </summary>
    public static int GetImageType(PixelFormat pf) {
        return pf switch {
            PixelFormat.Index1 => 0,
            PixelFormat.Gray8 => 1,
            PixelFormat.A1bppIndexed => 6,
            PixelFormat.RGB888 => 12,
            PixelFormat.Palette8 => 3,
            PixelFormat.Palette16 => 9,
            _ => throw new NotSupportedException(),
        };
    }

    public static void DisposeImage(VsImageData image) {
        // A null image is skipped by the null-conditional call, so callers need not check first.
        image?.Dispose();
    }

    public static void FreeHandle(GCRoot* handle) {
        // The slot is read as a 32-bit integer and turned back into a GCHandle before it is freed.
        GCHandle h = (GCHandle) new IntPtr(*(int*)handle);
        h.Free();
        *(int*)handle = 0;
    }

    public static int InitCriticalSection(CComCriticalSection* section) {
        // Stays 0 when InitializeCriticalSection returns normally.
        int hr = 0;
        try {
            InitializeCriticalSection((_RTL_CRITICAL_SECTION*) section);
        } catch {
            // An out-of-memory status becomes E_OUTOFMEMORY, and every other exception code
            // becomes E_FAIL.
            hr = Marshal.GetExceptionCode() == STATUS_NO_MEMORY ? E_OUTOFMEMORY : E_FAIL;
        }
        return hr;
    }

    /// <summary>
    /// Takes an exception and does nothing with it; calling it has no effect beyond evaluating the
    /// argument.
    /// </summary>
    public static void IgnoreException(Exception ex) { }



    /// <summary>
    /// The externs below have no managed body and are bound as unmanaged methods;
    /// SuppressUnmanagedCodeSecurity skips the runtime security stack walk on each call. A block
    /// from malloc must be released with free.
    /// </summary>
    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void* malloc(uint _Size);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern uint _WinMainCRTStartup();

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void free(void* _Memory);

    /// <summary>
    /// Converts a multibyte string in the given code page to UTF-16. Passing 0 for cchWideChar
    /// makes it return the needed length in characters without writing any output.
    /// </summary>
    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int MultiByteToWideChar(uint CodePage, uint dwFlags, sbyte* lpMultiByteStr, int cchMultiByte, char* lpWideCharStr, int cchWideChar);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void AfxThrowOleException(int _Sc);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void AfxThrowMemoryException();

    [SpecialName, SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern CSimpleString* ConstructString(CSimpleString* p0);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern AFX_MODULE_STATE* AfxGetModuleState();

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void UnLockImage(int iImageNo);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int GlobalUnlock(void* hMem);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern sbyte* FindDIBBits(sbyte* lpbi);

    /// <summary>
    /// Returns a pointer to the memory behind a global handle and raises its lock count; each
    /// successful call needs a matching GlobalUnlock on the same handle.
    /// </summary>
    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void* GlobalLock(void* hMem);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern short GetImgHeight(int iImageNo);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern short GetImgWidth(int iImageNo);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern short GetImgType(int iImageNo);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void LockImage(int iImageNo);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void SetDocumentImage(CRoofDoc* pDoc, HDIB__* hDIB, int TransFlag);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int GetAppImageState(CWinRoofApp* pApp, int iNo);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern HDIB__* AllocDIB(int iType, int w, int h);

    /// <summary>
    /// In Win32, a null lpRect marks the whole client area for repaint, and a nonzero bErase also
    /// erases the background when it is painted.
    /// </summary>
    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int InvalidateRect(HWND__* hWnd, tagRECT* lpRect, int bErase);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void DestroyString(CSimpleString* p0);

    [SpecialName, SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern CSimpleString* CopyString(CSimpleString* p0, CSimpleString* p1);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int GetStringLength(StringT* p0);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern sbyte* GetStringBuffer(StringT* p0);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void ReplaceChars(StringT* p0, sbyte* p1, int p2, sbyte* p3, int p4);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern IAtlStringMgr* GetStringManager(StringT* p0);

    [SpecialName, SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern CSimpleString* ConstructStringWithManager(CSimpleString* p0, IAtlStringMgr* p1);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void UpdateMainFrame(CMainFrame* pFrame);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void SetDocumentPoint(CRoofDoc* pDoc, int px, int py);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int ReserveString(CSimpleString* p0, uint size);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void WorkMemFree(int PicNo);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int UndoDIBLoad(int PicNo);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void ImageToBinaryMem(int iImageNo, int threshold, int pixCount, int pixH, int pixV, int invertFlag);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int MakeBinaryMem(int iImageNo);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int WorkMemAlloc(int PicNo, int w, int h, int ColorBit, int Type);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void SetUndoInfo(int PicNo, ushort msg, CRoofDoc* pDoc);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int UndoMemSave(int PicNo, ushort msg, int iParam);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern CView* MainGetActiveView();

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void delete(void* _Ptr);

    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void InitializeCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);

    /// <summary>
    /// The @ prefix lets the C# keyword new serve as the method name.
    /// </summary>
    [SuppressUnmanagedCodeSecurity, PreserveSig, MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void* @new(uint _Size);
}
