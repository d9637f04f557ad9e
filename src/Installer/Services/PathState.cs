/*
 * Results of checking an install path: usable, malformed, missing folder, too little space.
 */
namespace InstHostWpf.Services
{
    public enum PathState
    {
        Correct,
        Incorrect,
        FolderNotFound,
        NotEnoughMemory
    }
}
