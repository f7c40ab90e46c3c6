/*
 * Sends raw ESC/POS bytes to Windows printers through the spooler and lists the printers Windows
 * knows about. ListPrinters combines a level-4 enumeration of local and connected printers with
 * the default printer name and an open test for each printer. PrintRawAsync validates its input
 * and hands the bytes to SendRaw, which walks the spooler's open, document, page and write
 * sequence. All native calls go through NativeMethods, whose struct layouts must match the
 * winspool structures they are marshalled from.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NorlaZa.PrintService.Printing;

/// <summary>
/// Adaptador de producción: usa la API winspool.drv (StartDocPrinter + "RAW") para
/// enviar bytes ESC/POS a la impresora tal y como la ve el usuario en Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WinspoolPrinterPort : IPrinterPort
{
    /// <summary>
    /// The two flags are combined with OR so a single EnumPrinters call returns both locally
    /// installed printers and connections to shared printers.
    /// </summary>
    private const uint PrinterEnumLocal = 0x00000002;
    private const uint PrinterEnumConnections = 0x00000004;
    private const int ErrorInsufficientBuffer = 122;

    private readonly ILogger<WinspoolPrinterPort> _logger;

    public WinspoolPrinterPort(ILogger<WinspoolPrinterPort> logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<WindowsPrinterInfo> ListPrinters()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("winspool solo está disponible en Windows.");
        }

        var names = EnumLocalPrinterNames();
        // The default name is read once. If GetDefaultPrinter fails it stays null, and no entry is
        // marked default.
        NativeMethods.GetDefaultPrinter(out var defaultName);

        var result = new List<WindowsPrinterInfo>();
        foreach (var name in names)
        {
            // A printer is reported offline only when OpenPrinter returns false. A throwing query
            // leaves it online so it stays selectable.
            var online = true;
            try
            {
                online = QueryOnline(name);
            }
            catch
            {
                // Si no se puede consultar el estado, no bloqueamos la detección visual.
                online = true;
            }

            result.Add(new WindowsPrinterInfo(
                Name: name,
                IsDefault: string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
                IsOnline: online));
        }

        return result;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The token is checked once before sending,
    /// so a job already handed to SendRaw cannot be cancelled. Blank names and empty data are
    /// rejected before any handle is opened.
    /// </summary>
    public Task PrintRawAsync(string printerName, byte[] data, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new ArgumentException("Indica el nombre de la impresora.", nameof(printerName));
        }

        if (data.Length == 0)
        {
            throw new ArgumentException("No hay datos para imprimir.", nameof(data));
        }

        cancellationToken.ThrowIfCancellationRequested();
        SendRaw(printerName, data);
        _logger.LogInformation("Enviados {Bytes} bytes RAW a {Printer}", data.Length, printerName);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the two-call pattern. The first call, with no buffer, only reports in needed how many
    /// bytes the result takes, and zero means there are no printers. The buffer holds the
    /// PrinterInfo4 array followed by the strings it points into, so it is larger than returned
    /// times the struct size.
    /// </summary>
    private static List<string> EnumLocalPrinterNames()
    {
        // Primera llamada: tamaño del buffer necesario.
        NativeMethods.EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 4, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0)
        {
            return new List<string>();
        }

        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!NativeMethods.EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 4, buffer, needed, out needed, out var returned))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudieron enumerar las impresoras.");
            }

            var structSize = Marshal.SizeOf<NativeMethods.PrinterInfo4>();
            var names = new List<string>((int)returned);
            for (var i = 0; i < returned; i++)
            {
                // In a 64-bit process the struct is two pointers plus a uint: 20 bytes padded to
                // 24, so entry 2 starts at offset 48. PtrToStructure copies the names into managed
                // strings, which stay valid after the buffer is freed.
                var info = Marshal.PtrToStructure<NativeMethods.PrinterInfo4>(buffer + i * structSize);
                if (!string.IsNullOrWhiteSpace(info.pPrinterName))
                {
                    names.Add(info.pPrinterName);
                }
            }

            return names;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Only tests whether the printer can be opened and closes the handle at once. No spooler
    /// status is read, so any printer that can still be opened reports online.
    /// </summary>
    private static bool QueryOnline(string name)
    {
        if (!NativeMethods.OpenPrinter(name, out var handle, IntPtr.Zero))
        {
            return false;
        }

        NativeMethods.ClosePrinter(handle);
        return true;
    }

    /// <summary>
    /// The spooler expects this order: open, start document, start page, write, end page, end
    /// document, close. Each nested finally undoes only the stages that actually began, in reverse
    /// order, even when a later stage throws.
    /// </summary>
    private static void SendRaw(string printerName, byte[] data)
    {
        if (!NativeMethods.OpenPrinter(printerName, out var handle, IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"No se pudo abrir la impresora '{printerName}'.");
        }

        try
        {
            // The RAW datatype makes the spooler pass the bytes through unchanged, so ESC/POS
            // commands reach the device as written. A null output file keeps the job on the
            // printer's port.
            var docInfo = new NativeMethods.DocInfo1
            {
                pDocName = "NorlaZa Ticket",
                pOutputFile = null,
                pDatatype = "RAW"
            };

            var job = NativeMethods.StartDocPrinter(handle, 1, ref docInfo);
            if (job == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDocPrinter falló. Revisa que el driver acepte impresión RAW.");
            }

            try
            {
                if (!NativeMethods.StartPagePrinter(handle))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "StartPagePrinter falló.");
                }

                try
                {
                    // Pinning stops the garbage collector from moving the array while the native
                    // call reads from its address.
                    var pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
                    try
                    {
                        // A short write counts as failure: written must equal data.Length, or the
                        // ticket would print truncated.
                        var ok = NativeMethods.WritePrinter(handle, pinned.AddrOfPinnedObject(), data.Length, out var written);
                        if (!ok || written != data.Length)
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error(),
                                $"WritePrinter no envió el ticket completo.");
                        }
                    }
                    finally
                    {
                        pinned.Free();
                    }
                }
                finally
                {
                    NativeMethods.EndPagePrinter(handle);
                }
            }
            finally
            {
                NativeMethods.EndDocPrinter(handle);
            }
        }
        finally
        {
            NativeMethods.ClosePrinter(handle);
        }
    }

    private static class NativeMethods
    {
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr pPrinterEnum, uint cbBuf,
            out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool GetDefaultPrinter(System.Text.StringBuilder? pszBuffer, ref int pcchBuffer);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool OpenPrinter(string? pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        internal static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint StartDocPrinter(IntPtr hPrinter, int level, [In] ref DocInfo1 pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        internal static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        internal static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        internal static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        internal static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// The first call, with a null buffer, puts the required length in characters into size. A
        /// non-positive size means no default printer; otherwise the second call fills a
        /// StringBuilder of that capacity.
        /// </summary>
        internal static bool GetDefaultPrinter(out string? name)
        {
            var size = 0;
            GetDefaultPrinter(null, ref size);
            if (size <= 0)
            {
                name = null;
                return false;
            }

            var sb = new System.Text.StringBuilder(size);
            var ok = GetDefaultPrinter(sb, ref size);
            name = ok ? sb.ToString() : null;
            return ok;
        }

        /// <summary>
        /// Field order and types must mirror the native PRINTER_INFO_4 layout, because entries are
        /// read from the enumeration buffer by offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct PrinterInfo4
        {
            public string? pPrinterName;
            public string? pServerName;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DocInfo1
        {
            public string? pDocName;
            public string? pOutputFile;
            public string? pDatatype;
        }
    }
}
