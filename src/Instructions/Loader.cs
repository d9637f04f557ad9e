using System;

namespace Instructions
{
    public static class Loader
    {
        /// <summary>Тип из сборки инструкций: по нему установщик находит сборку</summary>
        public static Type Init()
        {
            return typeof(ZenvalorPosterInstruction);
        }
    }
}
