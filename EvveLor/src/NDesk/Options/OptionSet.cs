/*
 * An option callback delegate over a key and a value, plus value-requirement modes.
 */
using System.Security.Permissions;

namespace NDesk.Options
{
    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    public enum OptionValueType
    {
        None,
        Optional,
        Required,
    }
}
