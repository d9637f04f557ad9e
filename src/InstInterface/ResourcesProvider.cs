/*
 * Returns a resource embedded in this assembly as a byte array by copying the whole manifest
 * stream. name must be the full manifest resource name.
 */
using System.IO;

namespace InstInterface
{
    /// <summary>
    /// Доступ к ресурсам, встроенным в InstInterface.dll.
    /// </summary>
    public static class ResourcesProvider
    {
        public static byte[] GetResource(string name)
        {
            using (var stream = typeof(ResourcesProvider).Assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
