// Ersatz (stubs/): BJ.Sys.Tools, nur mit dem aufgerufenen Mitglied.
namespace BJ.Sys
{
    public static class Tools
    {
        /// <summary>
        /// Liefert die nächste Klasse, von der beide Typen abgeleitet sind (oder die sie selbst sind).
        /// </summary>
        public static Type GetCommonBaseClass(Type a, Type b)
        {
            for (Type? t = a; t is not null; t = t.BaseType)
            {
                if (t.IsAssignableFrom(b)) return t;
            }
            return typeof(object);
        }
    }
}
