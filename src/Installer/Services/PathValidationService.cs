/*
 * Holds the install path chosen by the user and keeps its PathState up to date: assigning Path
 * recomputes the state, and CreateFolder creates a missing folder and recomputes it again. The
 * single instance reads the product description from InstructionLoader when first created, so an
 * instruction must be loaded before GetInstance is called.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using InstInterface;

namespace InstHostWpf.Services
{
    class PathValidationService
    {
        string path;
        ProductDescription productDescription;
        static PathValidationService instance;

        public string Path
        {
            set
            {
                path = value;
                CurrentPathState = CalculatePathState();
            }
            get { return path; }
        }
        public bool EmptyFolderValidation { get; set; }

        public PathState CurrentPathState { get; private set; }

        private PathValidationService()
        {
            productDescription = InstructionLoader.GetInstance().product.ProductDescription;
            Path = "";
        }

        public static PathValidationService GetInstance()
        {
            return instance ?? (instance = new PathValidationService());
        }

        public bool CreateFolder()
        {
            // Acts only when the folder is missing; returns false for any other state or when
            // creation throws.
            if (CurrentPathState != PathState.FolderNotFound) return false;
            try
            {
                Directory.CreateDirectory(Path);
                CurrentPathState = CalculatePathState();
                return true;
            }
            catch (Exception error)
            {
                Logger.Write("", error);
                return false;
            }
        }

        PathState CalculatePathState()
        {
            try
            {
                var forbiddenCharsChecker = new Regex(@"[^a-zA-Z0-9_ \:\;\^\$\#\@\%\!\.\,\-\+\=\'\\\(\)\[\]\/]");
                // A path is Incorrect when shorter than three characters, without a colon as its
                // second character, or containing any character outside the allowed set, such as
                // non-Latin letters; then existence and free space decide the state.
                if (Path.Length < 3 || Path[1] != ':' || forbiddenCharsChecker.IsMatch(Path))
                {
                    return PathState.Incorrect;
                }
                return Directory.Exists(Path) ? IsEnoughMemory() ? PathState.Correct : PathState.NotEnoughMemory : PathState.FolderNotFound;
            }
            catch (Exception error)
            {
                Logger.Write("Ошибка проверки корректности пути: ", error);
                return PathState.Incorrect;
            }
        }

        bool IsEnoughMemory()
        {
            try
            {
                var drive = new DriveInfo(Path.Split(':')[0]);
                // Free space is cut down to whole megabytes and must exceed ProductSize, so
                // ProductSize is compared in megabytes; any drive error counts as not enough
                // space.
                if ((drive.AvailableFreeSpace / (1024 * 1024)) <= productDescription.ProductSize)
                {
                    return false;
                }
                return true;
            }
            catch (Exception error)
            {
                Logger.Write("Ошибка проверки свободного пространства: ", error);
                return false;
            }
        }
    }
}
