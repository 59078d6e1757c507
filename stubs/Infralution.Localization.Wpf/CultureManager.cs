// Stand-in for Infralution.Localization.Wpf's CultureManager (the library is served by no package
// registry): holds the culture the program formats and localizes its texts with.
using System.Globalization;
using System.Threading;

namespace Infralution.Localization.Wpf
{
    public static class CultureManager
    {
        private static CultureInfo currentCulture;

        /// <summary>
        /// The UI culture; until one is set, the current thread's UI culture.
        /// </summary>
        public static CultureInfo CurrentCulture
        {
            get { return currentCulture ?? Thread.CurrentThread.CurrentUICulture; }
            set { currentCulture = value; }
        }
    }
}
