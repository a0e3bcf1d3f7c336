/*
 * Maps a series index and a theme number to a CSS rgba colour string for charts. The constructor
 * fills two palettes, and getColor looks a colour up, falling back to a light grey for any theme
 * or index not found.
 */
using System.Collections.Generic;
using System.Web;

namespace WCF.Service
{
    class ChartThemeManager
    {
        /// <summary>
        /// Palettes keyed by theme number; THEME_3 has no entry, so getColor returns the fallback
        /// grey for it.
        /// </summary>
        Dictionary<int, List<string>> themes = new Dictionary<int, List<string>>();

        public const int THEME_1 = 1;
        public const int THEME_2 = 2;
        public const int THEME_3 = 3;

        public ChartThemeManager()
        {
            // Thirteen half-transparent colours, valid for indices 0 to 12.
            themes[THEME_1] = new List<string>(){ "rgba(0, 153, 204,0.5)", 
                "rgba(0, 204, 102, 0.5)", 
                "rgba(204, 204, 0,0.5)", 
                "rgba(204, 102, 0,0.5)",
                "rgba(33,150,243,0.5)", 
                "rgba(205,220,57,0.5)",
                "rgba(255, 152, 0, 0.5)", 
                "rgba(139, 195, 74, 0.5)", 
                "rgba(255, 193, 7, 0.5)", 
                "rgba(0, 150, 136, 0.5)", 
                "rgba(156, 39, 176, 0.5)", 
                "rgba(96, 125, 139, 0.5)", 
                "rgba(158,158,158,0.5)" };

            // Eleven colours with mixed opacity, valid for indices 0 to 10.
            themes[THEME_2] = new List<string>() { 
                    "rgba(255,99,132,0.6)",
                    "rgba(179,181,198,0.2)",
                    "rgba(255, 99, 132, 0.2)",
                    "rgba(75,192,192,0.4)",
                    "rgba(54, 162, 235, 0.2)",
                    "rgba(255, 159, 64, 0.2)",
                    "rgba(75, 192, 192, 0.2)",
                    "rgba(100, 216, 34, 0.2)",
                    "rgba(56, 44, 88, 0.2)",
                    "rgba(100, 23, 33, 0.2)",
                    "rgba(44, 206, 86, 0.2)" 
            };
        }

        /// <summary>
        /// Theme 0 means theme 1. An unknown theme or an out-of-range index, negative included,
        /// throws inside the try, and the grey is returned. For example, getColor(13) gives the
        /// fallback because theme 1 ends at index 12, and indices do not wrap around.
        /// </summary>
        public string getColor(int index, int theme = 0)
        {

            if (theme == 0)
            {
                theme = 1;
            }
            string color = "rgba(200,200,200,0.5)";
            try
            {
                color = themes[theme][index];
            }
            catch { }
            return color;
        }
    }
}
