#if NETFRAMEWORK
namespace DaltaLor.Core;

/// <summary>The few newer BCL members that the code calls and no package brings to net48.</summary>
public static class NetFrameworkCompat
{
    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            if (comparison == StringComparison.Ordinal)
                return text.Replace(oldValue, newValue);
            var builder = new System.Text.StringBuilder();
            int start = 0, index;
            while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                builder.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return builder.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
#endif
