/*
 * Kinds of wizard item: a new install, an update or a licence.
 */
namespace InstHostWpf.Forms
{
    public enum ItemType
    {
        Install,
        Update,
        License
    }
}
