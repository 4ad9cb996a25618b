/*
 * Turns Shell icons into WriteableBitmaps for the file tree, cached under a key the caller
 * chooses. DoCaminho asks the Shell about a real path, while DoTipo passes only a name or
 * extension with made-up attributes. Both go through Obter, which loads each key once. Carregar
 * gets the icon handle, and DesenharIcone renders it into a 32-bit top-down DIB and copies the
 * BGRA bytes out. The icon handle and the GDI objects are freed on every path.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;

namespace MarkdownEditor;

internal static class IconesShell
{
    private const int TamanhoLogico = 16;

    // Cache global por chave (caminho do item, ou “tipo” de extensão). O Shell tem
    // cache próprio; este poupa até a conversão para o bitmap.
    private static readonly Dictionary<string, Microsoft.UI.Xaml.Media.ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// DPI scale set by callers; it is read only when an icon is first loaded.
    /// </summary>
    public static double Escala { get; set; } = 1.0;

    public static Microsoft.UI.Xaml.Media.ImageSource? DoCaminho(string chave, string caminho)
        => Obter(chave, caminho, 0, 0);

    // Para arquivo ou pasta SEM caminho físico: o Shell resolve pelo tipo, sem
    // tocar o disco.
    public static Microsoft.UI.Xaml.Media.ImageSource? DoTipo(string chave, string nomeOuExtensao, bool ehPasta)
        => Obter(chave, nomeOuExtensao, NativeMethods.SHGFI_USEFILEATTRIBUTES,
            ehPasta ? NativeMethods.FILE_ATTRIBUTE_DIRECTORY : NativeMethods.FILE_ATTRIBUTE_NORMAL);

    private static Microsoft.UI.Xaml.Media.ImageSource? Obter(string chave, string caminho, uint flagsExtras, uint atributos)
    {
        // A null result is stored too, so a key whose icon could not be made is not asked of the
        // Shell again.
        if (!Cache.TryGetValue(chave, out Microsoft.UI.Xaml.Media.ImageSource? imagem))
        {
            imagem = Carregar(caminho, flagsExtras, atributos);
            Cache[chave] = imagem;
        }
        return imagem;
    }

    private static Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap? Carregar(string caminho, uint flagsExtras, uint atributos)
    {
        // Never below 16: at Escala 1.5, round(24) gives 24; at 0.75, 12 is raised to 16.
        int tamanho = Math.Max(TamanhoLogico, (int)Math.Round(TamanhoLogico * Escala));   // LargeIcon acompanha o DPI
        // At 16 pixels the small icon is requested; above that the flag is 0, so the Shell returns
        // its large icon, which DrawIconEx then scales to tamanho.
        uint flagTamanho = tamanho <= TamanhoLogico ? NativeMethods.SHGFI_SMALLICON : 0u;

        NativeMethods.SHFILEINFO info = new();
        NativeMethods.SHGetFileInfo(caminho, atributos, ref info, (uint)Marshal.SizeOf<NativeMethods.SHFILEINFO>(),
            NativeMethods.SHGFI_ICON | flagTamanho | flagsExtras);
        if (info.hIcon == nint.Zero)
            return null;

        try
        {
            byte[]? pixels = DesenharIcone(info.hIcon, tamanho);
            if (pixels is null)
                return null;

            Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap bitmap = new(tamanho, tamanho);
            // The tamanho×tamanho×4 bytes fill the pixel buffer exactly; Invalidate makes the new
            // pixels show.
            using (Stream stream = bitmap.PixelBuffer.AsStream())
                stream.Write(pixels, 0, pixels.Length);
            bitmap.Invalidate();
            return bitmap;
        }
        finally
        {
            // The icon handle from SHGetFileInfo is owned here and is destroyed even when drawing
            // fails.
            NativeMethods.DestroyIcon(info.hIcon);
        }
    }

    private static byte[]? DesenharIcone(nint icone, int tamanho)
    {
        NativeMethods.BITMAPINFOHEADER cabecalho = new()
        {
            biSize        = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
            biWidth       = tamanho,
            biHeight      = -tamanho,   // topo-abaixo: memória direta para o PixelBuffer
            biPlanes      = 1,
            biBitCount    = 32,
            biCompression = NativeMethods.BI_RGB,
        };
        nint dc = NativeMethods.CreateCompatibleDC(nint.Zero);
        if (dc == nint.Zero)
            return null;

        nint bitmap = NativeMethods.CreateDIBSection(dc, ref cabecalho, NativeMethods.DIB_RGB_COLORS,
            out nint pixels, nint.Zero, 0);
        if (bitmap == nint.Zero || pixels == nint.Zero)
        {
            NativeMethods.DeleteDC(dc);
            return null;
        }

        nint objetoAnterior = NativeMethods.SelectObject(dc, bitmap);
        try
        {
            if (!NativeMethods.DrawIconEx(dc, 0, 0, icone, tamanho, tamanho, 0, nint.Zero,
                    NativeMethods.DI_NORMAL))
                return null;

            // For example, 24 pixels give 24×24×4 = 2304 bytes, one BGRA quadruple per pixel, read
            // from the DIB memory that CreateDIBSection returned.
            byte[] dados = new byte[tamanho * tamanho * 4];
            Marshal.Copy(pixels, dados, 0, dados.Length);
            CorrigirAlfa(dados);
            return dados;
        }
        finally
        {
            // The previous object is selected back before the bitmap is deleted, since GDI won't
            // delete a bitmap still selected into a DC.
            NativeMethods.SelectObject(dc, objetoAnterior);
            NativeMethods.DeleteObject(bitmap);
            NativeMethods.DeleteDC(dc);
        }
    }

    // Ícones sem canal alfa chegam com alfa=0 em todos os pixels; nesse caso, os
    // pixels que não são pretos recebem alfa=255. Se algum pixel já tem alfa, o
    // mapa fica como está.
    private static void CorrigirAlfa(byte[] pixels)
    {
        for (int i = 3; i < pixels.Length; i += 4)
            if (pixels[i] != 0)
                return;

        // For example, a pixel (B 10, G 0, R 0, A 0) gets alpha 255, while pure black (0, 0, 0, 0)
        // stays transparent.
        for (int i = 0; i < pixels.Length; i += 4)
            if (pixels[i] != 0 || pixels[i + 1] != 0 || pixels[i + 2] != 0)
                pixels[i + 3] = 255;
    }
}
