namespace Galnenex.Agent.Core.Models;

/// <summary>
/// Снимок текущего экрана: JPEG + логический размер.
/// </summary>
public sealed record ScreenPicture(byte[] Jpeg, int Width, int Height);
