using System.Runtime.InteropServices;

namespace ValdaTec;

/// <summary>
/// Заранее грузит HarfBuzz и SkiaSharp и запирает их файлы до старта UI.
/// </summary>
/// <remarks>
/// Если библиотеку не удалось загрузить заранее, в лог пишется заметка.
/// </remarks>
internal static class NativePin
{
    public static void LoadBundledNatives()
    {
        Pin("libHarfBuzzSharp", typeof(HarfBuzzSharp.Blob).Assembly);
        Pin("libSkiaSharp", typeof(SkiaSharp.SKColor).Assembly);
    }

    private static void Pin(string name, System.Reflection.Assembly owner)
    {
        try
        {
            // Failure only returns false here and is noted, so startup continues without the early
            // load.
            if (!NativeLibrary.TryLoad(name, owner, null, out nint _))
            {
                CrashLog.Note("старт: " + name
                    + " не загрузилась заранее — её файл не заперт"
                    + " и его может удалить чистильщик %TEMP%");
            }
        }
        catch (Exception ex)
        {
            CrashLog.Note($"старт: {name} не загрузилась заранее ({ex.GetType().Name}: {ex.Message})");
        }
    }
}
