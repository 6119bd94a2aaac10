/*
 * Lets an item report and change whether it is selected.
 */
namespace EvmeRen.Utils
{
    public interface ISelectable
    {
        bool IsSelected { get; set; }
    }
}
