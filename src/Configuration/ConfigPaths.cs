using System.IO;

namespace NorlaZa.PrintService.Configuration;

public static class ConfigPaths
{
    public const string AppFolderName = "NorlaZa";
    public const string ServiceFolderName = "PrintService";

    /// <summary>
    /// Directorio base del servicio de impresión: en Windows bajo ProgramData (misma ruta para todos los usuarios);
    /// en otros sistemas bajo el perfil del usuario.
    /// </summary>
    public static string RootDirectory()
    {
        // On Windows, ProgramData gives a path shared by all accounts, so the service account and
        // an administrator edit the same file.
        if (OperatingSystem.IsWindows())
        {
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonAppData, AppFolderName, ServiceFolderName);
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // On other systems the folder is hidden under the home directory of the user running the
        // process.
        return Path.Combine(userProfile, ".norlaza", "print-service");
    }

    /// <summary>Ruta del archivo appsettings.json del servicio.</summary>
    public static string AppSettingsPath()
    {
        return Path.Combine(RootDirectory(), "appsettings.json");
    }

    public static string LogsDirectory()
    {
        return Path.Combine(RootDirectory(), "logs");
    }

    /// <summary>Carpeta de salida del servicio.</summary>
    public static string OutputDirectory()
    {
        return Path.Combine(RootDirectory(), "output");
    }

    /// <summary>Crea las carpetas de configuración, logs y salida si no existen.</summary>
    public static void EnsureDirectories()
    {
        // CreateDirectory does nothing if the folder already exists, so this is safe to call on
        // every startup.
        Directory.CreateDirectory(RootDirectory());
        Directory.CreateDirectory(LogsDirectory());
        Directory.CreateDirectory(OutputDirectory());
    }
}
