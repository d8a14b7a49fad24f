/*
 * Captures the screen as a ScreenPicture through one synchronous method.
 */
namespace Galnenex.Agent.Core.Interfaces;

public interface IScreenPictureTaker
{
    Galnenex.Agent.Core.Models.ScreenPicture TakeScreen();
}
