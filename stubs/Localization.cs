/*
 * Stand-in for Tomers.WPF.Localization, the outside library that translates the program's texts.
 * Only the members the program calls: a dictionary a culture, loaded from one Languages/*.xml file
 * (root Dictionary with Culture, Flag and CultureName, and one Value element a key whose other
 * attributes are the texts of the key's members), and the current culture that picks the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Tomers.WPF.Localization
{
    /// <summary>
    /// The texts of one culture, by key (uid) and member.
    /// </summary>
    public class LanguageDictionary
    {
        private static readonly Dictionary<CultureInfo, LanguageDictionary> _registered = new Dictionary<CultureInfo, LanguageDictionary>();
        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>();

        /// <summary>
        /// Loads the dictionary file at path.
        /// </summary>
        public LanguageDictionary(string path)
        {
            XElement root = XDocument.Load(path).Root;
            Culture = CultureInfo.GetCultureInfo((string)root.Attribute("Culture"));
            foreach (XElement value in root.Elements("Value"))
            {
                string uid = (string)value.Attribute("Id");
                foreach (XAttribute member in value.Attributes().Where(a => a.Name != "Id"))
                {
                    _texts[uid + "|" + member.Name.LocalName] = member.Value;
                }
            }
        }

        public CultureInfo Culture { get; private set; }

        /// <summary>
        /// The dictionary of LanguageContext.Instance.Culture, or the first registered one when that
        /// culture has none.
        /// </summary>
        public static LanguageDictionary Current
        {
            get
            {
                lock (_registered)
                {
                    LanguageDictionary dictionary;
                    if (_registered.TryGetValue(LanguageContext.Instance.Culture, out dictionary))
                    {
                        return dictionary;
                    }
                    return _registered.Values.FirstOrDefault();
                }
            }
        }

        public static void RegisterDictionary(LanguageDictionary dictionary)
        {
            lock (_registered)
            {
                _registered[dictionary.Culture] = dictionary;
            }
        }

        /// <summary>
        /// The text of the member of uid; an empty one where the dictionary has none.
        /// </summary>
        public T Translate<T>(string uid, string member)
        {
            string text;
            if (!_texts.TryGetValue(uid + "|" + member, out text))
            {
                text = string.Empty;
            }
            return (T)Convert.ChangeType(text, typeof(T), Culture);
        }
    }

    /// <summary>
    /// Holds the culture that LanguageDictionary.Current translates to.
    /// </summary>
    public class LanguageContext
    {
        public static readonly LanguageContext Instance = new LanguageContext();
        private CultureInfo _culture = Thread.CurrentThread.CurrentUICulture;

        public CultureInfo Culture
        {
            get { return _culture; }
            set
            {
                _culture = value;
                Thread.CurrentThread.CurrentUICulture = value;
            }
        }
    }
}
