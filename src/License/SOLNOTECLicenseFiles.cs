/*
 * Builds and reads licence entry names: fields joined with '~' in the order key, sku, then
 * optional id, version and bundle. entryName, freeName, siteName and bundleName all build through
 * concat, which cleans id and version with fileId and fileVersion and keeps the bundle only if
 * isBundle accepts it. parse splits a name back into a SkuKey, and list applies it to every file
 * in a folder. Other helpers create folders and flag files, delete files, and read the driver
 * version and licence-required setting from an embedded text resource. File and resource errors
 * are reported through onException, not thrown.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    /// <summary>    
    /// License file naming, as static functions.
    /// </summary>
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string>                        onConsole;
        public static Action<string, Exception>             onException;

        /// <summary>
        /// The three folders are created inside one try, so a failure stops the remaining ones; the
        /// third is the folder SOLNOTECDebugSwitch watches for its flag files.
        /// </summary>
        public static void ensureDirs ()
        {
            onConsole?.Invoke (c.sn ( 1257633301 ));

            try
            {
                SOLNOTECFile.EnsureDirectory (c.sn ( 1257633394 ));
                SOLNOTECFile.EnsureDirectory (c.sn ( 1257633445 ));
                SOLNOTECFile.EnsureDirectory (c.sn ( 1257631906 ));
            }
            catch (Exception ex)
            {
                onException?.Invoke (c.sn ( 1257633301 ) , ex); 
            }
        }

        /// <summary>
        /// Files are removed one by one through delete, which reports its own errors, so one
        /// failing file does not stop the rest; an error while listing is reported and ends the
        /// loop.
        /// </summary>
        public static void clearFolder (string folder)
        {
            onConsole?.Invoke (c.sn ( 1257633437 ) + folder); 

            try
            {
                foreach (string n in SOLNOTECFile.List (folder , c.sn(1257633528)))
                {
                    delete (folder , n);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke (c.sn ( 1257633520 ) , ex); 
            }
        }

        /// <summary>
        /// The entry name built from key, sku and the optional id, version and bundle.
        /// </summary>
        public static string entryName (string sku , string key , string id="" , string version="" , string bundle="")
        {
            onConsole?.Invoke (c.sn ( 1257633068 ) + sku + c.sn ( 1257628208 ) + id + c.sn ( 1257628208 ) + version + c.sn ( 1257628208 ) + bundle);
            // The key goes through fileKey first, so a blank key becomes the fixed empty-key text
            // and a malformed one the fixed invalid-key text.
            return concat (SOLNOTECLicenseFiles.fileKey (key) , sku , id , version , bundle);
        }

        private static string concat (string k , string sku , string id , string version , string bundle)
        {
            onConsole?.Invoke (c.sn ( 1257633033 ) + sku + c.sn ( 1257628208 ) + id + c.sn ( 1257628208 ) + version + c.sn ( 1257628208 ) + bundle);

            // '~' is passed to each format as an argument between the parts; parse splits on the
            // same character.
            string  skuPart      = string.Format ( c.sn ( 1257633130 ) , k , '~' , sku);
            string  idSeq        = fileId (id);
            string  verSeq       = fileVersion (version);
            // A bundle not listed in cBundles is dropped rather than rejected.
            string  bundSeq      = isBundle (bundle) ? bundle : string.Empty;

            // The longest form whose last field is non-empty is chosen, and earlier fields are
            // kept even when empty. With a valid bundle but no id or version, empty id and version
            // positions still precede the bundle, so parse finds it as the fifth field.
            if (bundSeq        != string.Empty)
            {
                return string.Format ( c.sn ( 1257633146 ) , skuPart , '~' , idSeq , '~' , verSeq , '~' , bundSeq);
            }

            if (verSeq         != string.Empty)
            {
                return string.Format ( c.sn ( 1257633118 ) , skuPart , '~' , idSeq , '~' , verSeq);
            }

            if (idSeq     != string.Empty)
            {
                return string.Format ( c.sn ( 1257633130 ) , skuPart     , '~' , idSeq);
            }

            return skuPart;
        }

        /// <summary>
        /// The client's software version kept to digits and dots,
        /// at most 16 characters - other characters are dropped.
        /// </summary>
        public static string fileVersion (string version)
        {
            onConsole?.Invoke (c.sn ( 1257633192 ));

            string  kept = string.Empty;
            string  v    = (version ?? string.Empty).Trim ();

            // Characters are kept in order until 16 are kept: " v1.2-beta3" is trimmed and keeps
            // "1.23".
            for (int i = 0; i < v.Length; i++)
            {
                char    ch = v [i];

                if (kept.Length == 16)
                {
                    break;
                }

                if ((ch == '.') || ((ch >= '0') && (ch <= '9')))
                {
                    kept += ch.ToString ();
                }
            }

            return kept;
        }

        /// <summary>
        /// The client identifier kept to letters and digits,
        /// at most 32 characters - other characters are dropped.
        /// </summary>
        public static string fileId (string id)
        {
            onConsole?.Invoke (c.sn ( 1257633156 ));

            string  kept = string.Empty;
            string  v    = (id ?? string.Empty).Trim ();

            // Only ASCII letters and digits count, so "ab-12 cd" becomes "ab12cd" and accented
            // letters are dropped.
            for (int i = 0; i < v.Length; i++)
            {
                char    ch = v [i];

                if (kept.Length == 32)
                {
                    break;
                }

                if ((ch >= '0') && (ch <= '9') || (ch >= 'A') && (ch <= 'Z') || (ch >= 'a') && (ch <= 'z'))
                {
                    kept += ch.ToString ();
                }
            }

            return kept;
        }

        /// <summary>
        /// The license key, upper-cased; longer than 64 characters or
        /// holding anything but hex digits and '-' gives the invalid key.
        /// </summary>
        public static string fileKey (string key)
        {
            onConsole?.Invoke (c.sn ( 1257633253 ));

            // A blank key and an invalid key map to two different fixed texts, and parse turns the
            // blank-key text back into an empty key. Example: " ab-12 " gives "AB-12", while
            // "ab_12" or a 65-character key gives the invalid-key text.
            string  k = (key ?? string.Empty).Trim ().ToUpper ();

            if (k == string.Empty)
            {
                return c.sn ( 1257633221 );
            }

            if (k.Length > 64)
            {
                return c.sn ( 1257633240 );
            }

            foreach (char ch in k)
            {
                if ((ch != '-') && (ch < '0' || ch > '9') && (ch < 'A' || ch > 'F'))
                {
                    return c.sn ( 1257633240 );
                }
            }

            return k;
        }

        /// <summary>
        /// The entry name of a client's free registration.
        /// </summary>
        public static string freeName (string sku , string id="" , string version="")
        {
            onConsole?.Invoke (c.sn ( 1257632806 ) + sku + c.sn ( 1257628208 ) + id + c.sn ( 1257628208 ) + version);
            // The key position holds a fixed text instead of a fileKey result; isFree compares the
            // parsed key against that same text.
            return concat (c.sn ( 1257632772 ) , sku , id , version , string.Empty);
        }

        public static bool isFree (SkuKey sk)
        {
            onConsole?.Invoke (c.sn ( 1257632793 ) + sk.sku); 
            // The comparison is ordinal and case-sensitive, and a name that parse rejects never
            // counts as free.
            return sk.isEntry && string.Equals (sk.key , c.sn ( 1257632772 ) , StringComparison.Ordinal);
        }

        /// <summary>
        /// The client's site name.
        /// </summary>
        public static string siteName (string key)
        {
            onConsole?.Invoke (c.sn ( 1257632889 ));
            return entryName (c.sn ( 1257632856 ) , key , string.Empty , string.Empty , string.Empty);
        }

        /// <summary>
        /// True when the string is one of cBundles.
        /// </summary>
        public static bool isBundle (string bundle)
        {
            onConsole?.Invoke (c.sn ( 1257632929 ) + bundle);

            // Array.IndexOf on strings compares exactly, so membership is case-sensitive.
            return (!string.IsNullOrEmpty (bundle)) && !(Array.IndexOf (SOLNOTECLicensePaths.cBundles , bundle) < 0);
        }

        /// <summary>
        /// The SKU that guards the bundle.
        /// Empty when bundle is not a bundle.
        /// </summary>
        public static string bundleSku (string bundle)
        {
            onConsole?.Invoke (c.sn ( 1257632927 ) + bundle); 

            if (!isBundle (bundle))
            {
                return string.Empty;
            }

            // The guarding SKU is a fixed prefix followed by the bundle name; bundleOfSku reverses
            // this by comparing against every prefixed bundle.
            return c.sn ( 1257633020 ) + bundle;
        }

        /// <summary>
        /// The bundle whose guarding SKU a name carries.  Empty when the
        /// name does not carry a bundle's guarding SKU.
        /// </summary>
        public static string bundleOfSku (string sku)
        {
            onConsole?.Invoke (c.sn ( 1257632969 ) + sku); 

            foreach (string b in SOLNOTECLicensePaths.cBundles)
            {
                if (string.Equals (sku , c.sn ( 1257633020 ) + b , StringComparison.Ordinal))
                {
                    return b;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The client's bundle account name, no id or version.
        /// </summary>
        public static string bundleName (string bundle , string key)
        {
            onConsole?.Invoke (c.sn ( 1257634596 ) + bundle); 

            // For a name that is not a bundle, bundleSku is empty and the entry is built with an
            // empty sku.
            return entryName (bundleSku (bundle) , key , string.Empty , string.Empty , string.Empty);
        }

        /// <summary>
        /// Create folder/name if absent.
        /// </summary>
        public static void writeFlag (string folder, string name)
        {
            onConsole?.Invoke (c.sn ( 1257634560 ) + folder + c.sn ( 1257628208 ) + name);
            WriteFlagFile (folder , name);
        }

        private static void WriteFlagFile (string p , string n)
        {
            onConsole?.Invoke (c.sn ( 1257634685 ) + p + c.sn ( 1257628208 ) + n); 

            try
            {
                // An existing file is left untouched; otherwise an empty file is written through
                // WriteAtomic.
                if (SOLNOTECFile.Exists (p , n))
                {
                    return;
                }
                
                SOLNOTECFile.WriteAtomic (p , n , string.Empty);
            }
            catch (Exception ex)
            {
                onException?.Invoke (c.sn ( 1257634653 ) , ex); 
            }
        }

        public static void delete(string folder, string name)
        {
            onConsole?.Invoke (c.sn ( 1257634750 ) + folder + c.sn ( 1257628208 ) + name); 
            try
            {
                SOLNOTECFile.Delete(folder , name );
            }
            catch (Exception ex)
            {
                onException?.Invoke (c.sn ( 1257634718 ) , ex); 
            }
        }

        /// <summary>
        /// Splits an entry name into its fields.  A name with fewer than two
        /// or more than five fields is reported isEntry false with the whole
        /// name as sku.
        /// </summary>
        public static SkuKey parse (string name)
        {
            onConsole?.Invoke (c.sn ( 1257634815 ) + name); 

            // Example: "K~S~I" gives key K, sku S and id I, and "K~S" gives key K and sku S.
            // "abc", or a name with six fields, is not an entry; it keeps the whole name as sku,
            // with every other field empty.
            string[] f = ( name ?? string.Empty).Split(new [] { '~' });

            bool ok = (f.Length >= 2) && (f.Length <= 5);

            // A key field equal to the fixed empty-key text from fileKey is returned as an empty
            // key.
            return new SkuKey
            {
                sku     = ok ? f [1] : (name ?? string.Empty),
                key     = ok && (f [0] != c.sn ( 1257633221 )) ? f [0] : string.Empty,
                id      = ok && (f.Length >= 3) ? f [2] : string.Empty,
                version = ok && (f.Length >= 4) ? f [3] : string.Empty,
                bundle  = ok && (f.Length == 5) ? f [4] : string.Empty,
                isEntry = ok
            };
        }

        /// <summary>
        /// Parsed entry names in a folder.
        /// </summary>
        public static List<SkuKey> list(string folder)
        {
            onConsole?.Invoke (c.sn ( 1257634752 ) + folder); 
            List<SkuKey>           keys = new List<SkuKey>();

            try
            {
                // An exception while listing ends the loop, and the entries parsed before it are
                // still returned.
                foreach ( string f in SOLNOTECFile.List(folder , c.sn(1257633528)))
                {
                    keys.Add(SOLNOTECLicenseFiles.parse (f));
                }
            }
            catch ( Exception ex)
            {
                onException?.Invoke (c.sn ( 1257634338 ) , ex);    
            }

            return keys;
        }

        /// <summary>
        /// Driver version from the assembly's own text resource -
        /// empty when not known.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke (c.sn ( 1257634309 )); 
            // Returns the first capture group of a fixed pattern found in the resource text, or
            // empty when there is no match; a missing resource is searched as empty text.
            Match              m = Regex.Match(resourceText(assembly) , c.sn(1257634431));

            if (!m.Success)
            {
                return string.Empty;
            }

            return m.Groups[1].Value;
        }

        /// <summary>
        /// True / false as read from the assembly's own text resource,
        /// null when not known.
        /// </summary>
        public static bool? licenseRequired(Assembly assembly)
        {
            onConsole?.Invoke (c.sn ( 1257634393 )); 
            Match              m = Regex.Match(resourceText(assembly) ,
                                               c.sn(1257634481),
                                               RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return null;
            }

            // Any captured value other than the fixed true text, compared ignoring case, gives
            // false; null comes back only when the pattern does not match.
            return string.Equals(m.Groups[1].Value , c.sn(1257634534) , StringComparison.OrdinalIgnoreCase);
        }

        private static string resourceText(Assembly b)
        {
            onConsole?.Invoke (c.sn ( 1257634555 )); 
            try
            {
                // The resource used is the first one, in GetManifestResourceNames order, whose
                // name ends with the assembly's simple name plus a fixed suffix, ignoring case. No
                // such resource, or any error, gives an empty string.
                string suffix = b.GetName().Name + c.sn ( 1257634520 );

                foreach (string n in b.GetManifestResourceNames ())
                {
                    if (!n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using (Stream      s = b.GetManifestResourceStream (n))
                    using (StreamReader r = new StreamReader (s))
                    {
                        return r.ReadToEnd ();
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke (c.sn ( 1257634555 ) , ex); 
            }

            return string.Empty;
        }
        
        /// <summary>
        /// True when the development flag file is present
        /// </summary>
        public static bool isDevelopment()
        {
            onConsole?.Invoke (c.sn ( 1257634092 )); 

            try
            {
                // An error while checking is reported and counts as not in development.
                return SOLNOTECFile.Exists (c.sn ( 1257634054 ) , c.sn ( 1257634148 ));
            }
            catch ( Exception ex )
            {
                onException?.Invoke (c.sn ( 1257634092 ) , ex); 
            }

            return false;
        }

        /// <summary>
        /// True when the sku's flag file or the default flag file is present
        /// </summary>
        public static bool flagExists(string folder , string sku )
        {
            onConsole?.Invoke (c.sn ( 1257634119 ) + folder + c.sn ( 1257628208 ) + sku); 
            try
            {
                // The sku's own flag is checked before the default one, and either suffices; an
                // error counts as absent. These are the two names SOLNOTECDebugSwitch watches.
                if (SOLNOTECFile.Exists (folder , sku))
                {
                    return true;
                }

                if (SOLNOTECFile.Exists (folder , c.sn ( 1257631898 ) ))
                {
                    return true;
                }
            }
            catch ( Exception ex )
            {
                onException?.Invoke (c.sn ( 1257634211 ) , ex); 
            }

            return false;
        }
    }
}
