/*
 * Reads and writes object properties by name in string form, and looks up attribute metadata.
 * SetProperty converts text into the property's type by trying a fixed series of strategies.
 * GetPropertyString goes the other way and returns null whenever the value equals the property's
 * DefaultValue, so only values that differ from the default produce text. A ValuesSource property
 * is stored as the Id of the chosen item and restored by matching that Id. PropertyInfo lookups
 * are cached per type and name in a shared static dictionary. Type name resolution scans loaded
 * assemblies under a lock and keeps its hits.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;

using Lanralin;

namespace Solvelin.Ace.Util
{
	public static class Reflection
	{
        /// <summary>
        /// Cache keyed by declaring type and property name, filled by GetProperty.
        /// </summary>
        private static PairDictionary<Type, string, System.Reflection.PropertyInfo> m_PropertyMapping = new PairDictionary<Type, string, PropertyInfo>();

		#region SetProperty

        /// <summary>
        /// Strategies are tried in this order and the first that applies wins: plain string,
        /// singleton type with a string converter, Image, Type, ValuesSource lookup, any string
        /// converter, and finally a static Parse(string). The method returns false for a missing or
        /// read-only property and throws on a null object.
        /// </summary>
        public static bool SetProperty(object obj, string name, string val)
		{
            if (obj == null)
                throw new AceNullParameterException("obj");

			PropertyInfo pi = GetProperty(obj.GetType(), name);
            if (pi == null)
                return false;

            if (!pi.CanWrite)
            {
                Lanralin.Logger.WriteInfo("Attribute {0} is readonly", name);
                return false;
            }

            // Matched by short type name; the text is assigned as is, including null or empty.
            if (pi.PropertyType.Name == "String")
            {
                pi.SetValue(obj, val, null);
                return true;
            }


            Type t = pi.PropertyType;


            TypeConverter tc = TypeDescriptor.GetConverter(t);

            // Singleton types go through their converter here, before the general converter
            // branch, so the empty-value check further down does not apply to them.
            if (GetAttribute(typeof(SingletonAttribute), t) != null
                 && tc != null && tc.CanConvertFrom(typeof(string)))
            {
                object singleton = tc.ConvertFromInvariantString(val);
                pi.SetValue(obj, singleton, null);
                return true;
            }


            if (typeof(Image).IsAssignableFrom(t))
            {
                Image img = ImageLoader.Load(val);
                pi.SetValue(obj, img, null);
                return true;
            }

            if (typeof(Type).IsAssignableFrom(t))
            {
                Type type = TypeFromFullName(val);
                pi.SetValue(obj, type, null);
                return true;
            }
			

            // The attribute names another property of the same object that holds a collection;
            // each item is cast to IMziObject, and the item whose Id equals val is assigned. If no
            // Id matches, execution falls through to the converter branches.
            ValuesSourceAttribute src = GetAttribute(typeof(ValuesSourceAttribute), pi) as ValuesSourceAttribute;
			if (src != null)
			{
				string Path = src.PropertyName;

                System.Collections.IEnumerable en = (GetProperty(obj.GetType(), Path).GetValue(obj, null) as System.Collections.IEnumerable);

                foreach (IMziObject v in en)
				{
					if (v.Id == val)
					{
                        pi.SetValue(obj, v, null);
						return true;
					}
				}
			}


            if (tc != null)
            {
                // A property declared as object receives the raw string.
                if (t == typeof(object))
                {
                    pi.SetValue(obj, val, null);
                    return true;
                }

                if (tc.CanConvertFrom(typeof(string)))
                {
                    try
                    {
                        // Null or empty text is rejected with a warning instead of reaching the
                        // converter, and the property keeps its current value.
                        if (string.IsNullOrEmpty(val))
                        {
                            Lanralin.Logger.WriteWarning("Reflection.SetProperty '{0}' - value is empty. Ignoring.", name);
                            return false;
                        }
                        // Invariant culture, so for example "1.5" parses as a double regardless of
                        // the UI culture.
                        pi.SetValue(obj, tc.ConvertFromInvariantString(val), null);
                    }
                    catch (Exception ex)
                    {
                        Lanralin.AceLogger.WriteException(ex);
                        return false;
                    }
                    return true;
                }
 

            }


            
            // Get static Parse method
            MethodInfo mi = t.GetMethod("Parse", new Type[] { typeof(string) });
            // Reached when there is no converter, or when the converter cannot read strings and
            // the type is not object. Unlike the converter branch, exceptions thrown by Parse are
            // not caught here and reach the caller.
            if (mi == null)
            {
                Lanralin.Logger.WriteInfo("No 'Parse' method for property " + name);
                return false;
            }
            // Parse is static, so the target passed to Invoke is ignored.
            object o = mi.Invoke(t, new object[] { val });
            pi.SetValue(obj, o, null);
            return true;
		}

        /// <summary>
        /// Searches public and non-public instance properties. Every lookup result is added to the
        /// cache, whether or not a property was found.
        /// </summary>
        private static PropertyInfo GetProperty(Type t, string propertyName)
        {
            PropertyInfo pi;
            if (m_PropertyMapping.TryGetValue(t, propertyName, out pi))
                return pi;
            pi = t.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            m_PropertyMapping.Add(t, propertyName, pi);
            return pi;
        }

		#endregion


        /// <summary>
        /// A null result means there is nothing to store. This covers a missing or unreadable
        /// property, a null value, a value equal to its DefaultValue, or a failed conversion.
        /// </summary>
        public static string GetPropertyString(object obj, string propName)
        {
            if (obj == null)
                throw new AceNullParameterException("obj");

            PropertyInfo pi = GetProperty(obj.GetType(), propName);
            if (pi == null)
                return null;

            if (!pi.CanRead)
                return null;


            Type t = pi.PropertyType;

            if (t == typeof(string))
            {
                string strVal =  (string)pi.GetValue(obj, null);

                string defVal = GetDefaultValue(pi) as string;

                // e.g. [DefaultValue("")] on a property holding "" gives null.
                if (strVal == defVal)
                    return null;

                return strVal;
            }

            if (typeof(Image).IsAssignableFrom(t))
            {
                Image img = pi.GetValue(obj, null) as Image;

                if (img == null)
                    return null;

                // This runs before the default comparison, so the image may get its Tag set, or be
                // written to a file, even when it turns out to equal the default.
                string imgVal = GetImageLocationString(img);

                object def = GetDefaultValue(pi);
                string defVal = def as string;

                Image defImg = null;
                try
                {
                    if (defVal != null)
                        defImg = ImageLoader.Load(defVal);
                }
                catch (Exception ex)
                {
                    // A default string that fails to load is logged and treated as no default
                    // image.
                    Lanralin.Logger.WriteInfo("cannot load image from string {0}. {1}", defVal, ex.Message);
                    defImg = null;
                }

                if (img.Equals(defImg))
                    return null;

                return imgVal;
            }

            // special care about ValuesSource attribute
            object val = pi.GetValue(obj, null);
            if (val == null)
                return null;

            ValuesSourceAttribute src = (GetAttribute(typeof(ValuesSourceAttribute), pi) as ValuesSourceAttribute);
            // The Id is the stored form, matching the Id lookup in SetProperty.
            if (src != null)
            {
                IMziObject o = val as IMziObject;
                if (o != null)
                {
                    return o.Id;
                }
            }



            // Uses the converter for the value's runtime type rather than the declared property
            // type.
            TypeConverter tc = TypeDescriptor.GetConverter(val.GetType());

            if (tc == null)
                return null;

            object dev = GetDefaultValue(pi);
            if (dev != null)
            {
                // e.g. [DefaultValue(0)] on an int property holding 0 gives null.
                if (dev.Equals(val))
                    return null;
            }
            // if default is string and value is an object another conversion should be tried
            if (dev is string && val != null)
            {
                // Handles defaults written as text for non-string properties, e.g.
                // [DefaultValue("10")] on an int holding 10: the value converts to "10", which
                // matches, so the result is null.
                TypeConverter tc2 = TypeDescriptor.GetConverter(val);
                if (tc2 != null && tc2.CanConvertTo(typeof(string)) && (dev as string == tc2.ConvertToInvariantString(val)))
                    return null;
            }

            try
            {
                return tc.ConvertToInvariantString(val);
            }
            catch (Exception ex)
            {
                Lanralin.AceLogger.WriteException(ex, "While trying to convert a value");
                return null;
            }
        }

        /// <summary>
        /// Returns null both when the attribute is absent and when it declares null; callers cannot
        /// tell these apart.
        /// </summary>
        public static object GetDefaultValue(PropertyInfo pi)
        {
            DefaultValueAttribute dva = GetAttribute(typeof(DefaultValueAttribute), pi) as DefaultValueAttribute;
                                       
            if (dva == null)
                return null;

            return dva.Value;
        }

        public static string GetDisplayName(PropertyInfo pi)
        {
            if (pi == null)
                return null;

            DisplayNameAttribute dna = GetAttribute(typeof(DisplayNameAttribute), pi) as DisplayNameAttribute;
            if (dna == null)
                return null;

            return dna.DisplayName;
        }

        public static string GetDisplayName(Type t)
        {
            if (t == null)
                return null;

            DisplayNameAttribute dna = GetAttribute(typeof(DisplayNameAttribute), t) as DisplayNameAttribute;
            // Unlike the PropertyInfo overload, a type without the attribute falls back to its
            // full name.
            if (dna == null)
                return t.FullName;

            return dna.DisplayName;
        }

        public static string GetDescription(Type t)
        {
            if (t == null)
                return null;

            // The globalized description takes precedence over a plain DescriptionAttribute.
            GlobalizedDescriptionAttribute ga = GetAttribute(typeof(GlobalizedDescriptionAttribute), t) as GlobalizedDescriptionAttribute;
            if (ga == null)
            {
                DescriptionAttribute da = GetAttribute(typeof(DescriptionAttribute), t) as DescriptionAttribute;
                if (da == null)
                    return null;

                return da.Description;
            }

            return ga.Description;
            
        }

        /// <summary>
        /// Limit in characters of Base64 text, above which an image is saved to a file.
        /// </summary>
        const int MaxImageStringSize = 4096;

        /// <summary>
        /// The image's Tag serves as a cache: the first call stores the Base64 text or the file
        /// name there, and later calls return it without encoding again. Images whose Base64 text
        /// reaches the limit are written to the Image folder under the first unused numbered name,
        /// and only the file name is returned. The result is null when writing fails.
        /// </summary>
        public static string GetImageLocationString(Image img)
        {
            if (img == null)
                return string.Empty;

            string locStr = (img.Tag as string);
            if (locStr != null)
                return locStr;

            string val = ImageLoader.ConvertToBase64(img);
            if (val.Length < MaxImageStringSize)
            {
                img.Tag = val;
                return val;
            }

            // too big => save to a file
            string ext = ImageLoader.GetImageFormatExtension(img);

            string tname = img.GetType().Name;
            // build file name
            string localFileName;
            string existingPath;
            // Probes names such as Bitmap1.png, Bitmap2.png and so on. The check runs against
            // the folder the image is written to.
            int i = 1;
            // Stops at the first name for which GetFile gives no path or the path does not exist.
            do
            {
                localFileName = string.Format("{0}{1}.{2}", tname, i, ext);
                i++;
                existingPath = Lanralin.AceFile.Instance.GetFile(null, "Image", localFileName);
            }
            while (!string.IsNullOrEmpty(existingPath) && System.IO.File.Exists(existingPath));


            if (!Lanralin.AceFile.Instance.TryWriteUserImage(null, img, "Image", localFileName))
                return null;

            string locFilePath = Lanralin.AceFile.Instance.GetFile(null, "Image", localFileName);

            Trace.Assert(!string.IsNullOrEmpty(locFilePath));

            System.IO.FileInfo fi = new System.IO.FileInfo(locFilePath);

            // Only the file name is kept, not the full path.
            img.Tag = fi.Name;
            return fi.Name;
        }

        /// <summary>
        /// Each GetAttribute overload returns the first matching attribute or null. Inherit is
        /// false, so attributes that only appear on base members are not found.
        /// </summary>
        public static Attribute GetAttribute(Type attributeType, PropertyInfo pi)
        {
            if (pi == null)
                throw new AceNullParameterException("pi");

            object[] attributes = pi.GetCustomAttributes(attributeType, false);

            if (attributes.Length == 0)
                return null;


            return (attributes[0] as Attribute);
        }

		public static Attribute GetAttribute(Type attributeType, Type t)
		{
            if (t == null)
                throw new AceNullParameterException("t");

			object[] attributes = t.GetCustomAttributes(attributeType, false);

			if (attributes.Length == 0)
				return null;


			return (attributes[0] as Attribute);
		}

		public static Attribute GetAttribute(Type attributeType, FieldInfo fi)
		{
            if (fi == null)
                throw new AceNullParameterException("fi");

			object[] attributes = fi.GetCustomAttributes(attributeType, false);

			if (attributes.Length == 0)
				return null;


			return (attributes[0] as Attribute);

		}

        public static Attribute GetAttribute(Type attributeType, System.Reflection.MethodInfo mi)
		{
            if (mi == null)
                throw new AceNullParameterException("mi");

            object[] attributes = mi.GetCustomAttributes(attributeType, false);

            if (attributes.Length == 0)
                return null;


            return (attributes[0] as Attribute);
		}

        public static Attribute GetAttribute(Type attributeType, Assembly asm)
        {
            if (asm == null)
                throw new AceNullParameterException("asm");

            object[] attributes = asm.GetCustomAttributes(attributeType, false);

            if (attributes.Length == 0)
                return null;

            return (attributes[0] as Attribute);
        }

		/// <summary>
		/// depth &lt; 0 returns all properties the flags allow, including inherited ones. depth 0
		/// returns only those declared on t. depth n adds n base levels, derived first: for C : B
		/// with depth 1, C's declared properties come before B's.
		/// </summary>
		public static List<PropertyInfo> GetProperties(Type t, BindingFlags bindingFlags, int depth)
		{
			List<PropertyInfo> res = new List<PropertyInfo>();

			if (depth < 0)
			{
				foreach (PropertyInfo pi in t.GetProperties(bindingFlags))
				{
					res.Add(pi);
				}
				return res;
			}
			else
			{
				foreach (PropertyInfo pi in t.GetProperties(bindingFlags | BindingFlags.DeclaredOnly))
				{
					res.Add(pi);
				}


                if (depth == 0)
					return res;

				List<PropertyInfo> add = GetProperties(t.BaseType, bindingFlags, depth - 1);
				res.AddRange(add);
				return res;

			}
		}

        /// <summary>
        /// Copies the raw value with no conversion and refreshes the destination when it is a
        /// Control. Any exception while reading, writing or refreshing is logged and gives false.
        /// </summary>
        public static bool CopyValue(object source, string sourcePropertyName, object destination, string destinationPropertyName)
		{
            if (source == null || destination == null)
                return false;

            System.Windows.Forms.Control c = destination as System.Windows.Forms.Control;

            PropertyInfo sourcePI = GetProperty(source.GetType(), sourcePropertyName);
            if (sourcePI == null)
            {
                Lanralin.Logger.WriteInfo("Cannot find a property {0} for type {1}", sourcePropertyName, source.GetType().FullName);
                return false;
            }
            PropertyInfo destPI = GetProperty(destination.GetType(), destinationPropertyName);
            if (destPI == null)
            {
                Lanralin.Logger.WriteInfo("Cannot find a property {0} for type {1}", destinationPropertyName, destination.GetType().FullName);
                return false;
            }

			try
			{
                object val = sourcePI.GetValue(source, null);
                destPI.SetValue(destination, val, null);

                if (c != null)
                    c.Refresh();
			}
			catch (Exception)
			{
                Lanralin.Logger.WriteInfo("Cannot copy value {0} to value {1}", sourcePropertyName, destinationPropertyName);
				return false;
			}

			return true;
		}

        public static bool CopyValue(object source, string propertyName, object destination)
        {
            return CopyValue(source, propertyName, destination, propertyName);
        }

        public static Attribute[] GetEnumValueAttributes(Type attributeType, object value)
		{
            if (value == null)
                throw new AceNullParameterException("value");

            if (!typeof(Attribute).IsAssignableFrom(attributeType))
                throw new AceException("{0} is not an Attribute type", attributeType.FullName);

			Type t = value.GetType();
            if (!t.IsEnum)
                throw new AceException("{0} is not an Enum type", t.FullName);

			// The attributes come from the enum field whose name matches the value.
			FieldInfo fi = t.GetField(Enum.GetName(t, value));
			object[] attrs = fi.GetCustomAttributes(attributeType, false);
			// No matching attributes gives null, not an empty array.
			if (attrs == null || attrs.Length == 0)
				return null;

			return (attrs as Attribute[]);
		}



        public static Attribute GetEnumValueAttribute(Type attributeType, object value)
		{
            Attribute[] attrs = GetEnumValueAttributes(attributeType, value);
            if (attrs == null || attrs.Length < 1)
				return null;

            return attrs[0];
		}

        public static string GetEnumValueImageLocationString(object value)
        {
            AceObjectImageAttribute oia = GetEnumValueAttribute(typeof(AceObjectImageAttribute), value) as AceObjectImageAttribute;
            // An empty string when the value has no image attribute; GetEnumValueImage passes that
            // on to ImageLoader.Load.
            if (oia == null)
                return string.Empty;

            return oia.LocationString;
        }

        public static Image GetEnumValueImage(object value)
        {
            return ImageLoader.Load(GetEnumValueImageLocationString(value));
        }

        private static object m_SyncObj = new object();
        private static Dictionary<string, Type> m_TypeNamesDictionary = new Dictionary<string, Type>();

        /// <summary>
        /// Type.GetType is tried first; it only searches the calling assembly and mscorlib unless
        /// the name is assembly-qualified. Otherwise every loaded assembly is scanned under the
        /// lock, and the first hit is cached. Misses are not cached, so an unknown name is scanned
        /// for again on every call. A malformed name gives null after logging.
        /// </summary>
        public static Type TypeFromFullName(string fullTypeName)
        {
            if(string.IsNullOrEmpty(fullTypeName))
                return null;

            Type t;
            try 
            {
                t = Type.GetType(fullTypeName);
                if (t != null)
                    return t;
            }
            catch (ArgumentException ex)
            {
                Lanralin.Logger.WriteInfo("Failed to get type from full name ({1}). {0}", ex.Message, fullTypeName);
                return null;
            }

            using (TimedLock.Lock(m_SyncObj))
            {
                if (m_TypeNamesDictionary.TryGetValue(fullTypeName, out t))
                    return t;

                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = asm.GetType(fullTypeName);
                    if (t != null)
                    {
                        if (m_TypeNamesDictionary.ContainsKey(fullTypeName))
                            Lanralin.Logger.WriteError("Very strange. Type {0} appears both in {1} and in {2}", fullTypeName, asm, t.Assembly);
                        else
                            m_TypeNamesDictionary.Add(fullTypeName, t);

                        return t;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Mirrors default(T): null for reference types and a zero-initialized instance for value
        /// types, e.g. 0 for int.
        /// </summary>
        public static object GetDefaultValue(Type t)
        {
            if (t == null)
                throw new AceNullParameterException("t");
            if (!t.IsValueType)
                return null;

            return Activator.CreateInstance(t);
        }

        public static string GetEnumValueDescription(object value)
        {
            Type t = value.GetType();
            FieldInfo fi = t.GetField(Enum.GetName(t, value));
            object[] attrs = fi.GetCustomAttributes(typeof(GlobalizedDescriptionAttribute), false);
            if (attrs.GetLength(0) == 0)
            {
                attrs = fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attrs.GetLength(0) == 0)
                {
                    return fi.Name;
                }
            }

            return ((DescriptionAttribute)attrs[0]).Description;
        }

        public static string GetEnumValueDisplayName(object value)
        {
            Type t = value.GetType();
            FieldInfo fi = t.GetField(Enum.GetName(t, value));
            // Falls back to the field name, e.g. a value Red with no attribute gives "Red".
            object[] attrs = fi.GetCustomAttributes(typeof(EnumDisplayNameAttribute), false);
            if (attrs == null || attrs.Length == 0)
                return fi.Name;
            return (attrs[0] as EnumDisplayNameAttribute).EnumDisplayName;
        }
    }
}
