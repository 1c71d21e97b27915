/*
 * Describes an excluded application by name and type, with Name and Type mapped to the JSON keys
 * name and type. Equality, hashing and all comparison operators rest on Name and then Type,
 * compared ordinally and ignoring case, while FileName plays no part.
 */
using System;
using Newtonsoft.Json;

namespace GalriTro.ScanWizard
{
    public class ExcludedApp: IComparable
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Defaults are empty strings, so values stay non-null unless null is passed explicitly.
        /// </summary>
        public ExcludedApp(string name = "", string type = "", string filename = "") 
        {
            Name = name;            
            Type = type;
            FileName = filename;
        }

        public override bool Equals(object obj)
        {
            // Returns false for null or for any object that is not an ExcludedApp, instead of
            // letting CompareTo throw.
            var other = obj as ExcludedApp;
            if (ReferenceEquals(other, null))
                return false;

            return CompareTo(other) == 0;
        }

        public static bool operator ==(ExcludedApp left, ExcludedApp right)
        {
            // With a null left side the result is true only when the right side is also null.
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(ExcludedApp left, ExcludedApp right)
        {
            return !(left == right);
        }

        public static int Compare(ExcludedApp left, ExcludedApp right)
        {
            if (ReferenceEquals(left, right)) return 0;

            // A null left side sorts first. A non-null left with a null right reaches CompareTo
            // and throws ArgumentException.
            return ReferenceEquals(left, null) ? -1 : left.CompareTo(right);
        }

        public static bool operator <(ExcludedApp left, ExcludedApp right)
        {
            return Compare(left, right) < 0;
        }

        public static bool operator <=(ExcludedApp left, ExcludedApp right)
        {
            return Compare(left, right) <= 0;
        }

        public static bool operator >(ExcludedApp left, ExcludedApp right)
        {
            return Compare(left, right) > 0;
        }

        public static bool operator >=(ExcludedApp left, ExcludedApp right)
        {
            return Compare(left, right) >= 0;
        }

        public override int GetHashCode()
        {
            // Case-insensitive hashes are summed, so Foo/App and FOO/app hash alike and also
            // compare equal.
            return (Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name))
                + (Type == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Type));
        }

        public int CompareTo(object obj)
        {
            var other = obj as ExcludedApp;
            if (other != null)
            {
                // string.Compare orders null before any string. For example, alpha against Beta is
                // negative whatever the case, and equal names fall through to Type.
                int nameComparison = string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
                if (nameComparison != 0)
                    return nameComparison;
                else
                    return string.Compare(Type, other.Type, StringComparison.OrdinalIgnoreCase);
            }
            else
                throw new ArgumentException("Compared object is not an ExcludedApp");
        }
    }
}
