/*
 * The pages the app can show: login and settings.
 */
namespace EvmeRen.ViewModels
{
    public enum PageId
    {
        Login,
        Setting,
    }
}
