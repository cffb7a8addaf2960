/*
 * Stand-in for TextMeshPro's text component and I2 Localization: the current language code, the
 * language sources with their languages, and terms with a translation per language index.
 */
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
    }
}

namespace I2.Loc
{
    public static class LocalizationManager
    {
        public static string CurrentLanguageCode { get; set; } = "en";
        public static List<LanguageSourceData> Sources { get; } = new();
    }

    public class LanguageData
    {
        public string Code;
    }

    public class TermData
    {
        public string Term;
        /// <summary>One translation per language index of its source.</summary>
        public string[] Languages = Array.Empty<string>();

        public void SetTranslation(int idx, string translation, string specialization = null)
        {
            if (idx >= Languages.Length) Array.Resize(ref Languages, idx + 1);
            Languages[idx] = translation;
        }
    }

    public class LanguageSourceData
    {
        public List<LanguageData> mLanguages = new();
        public List<TermData> mTerms = new();

        public TermData GetTermData(string term, bool allowCategoryMistmatch = false) => mTerms.Find(t => t.Term == term);

        public TermData AddTerm(string term)
        {
            var data = new TermData { Term = term, Languages = new string[mLanguages.Count] };
            mTerms.Add(data);
            return data;
        }
    }

    /// <summary>A reference to a term by its name.</summary>
    public struct LocalizedString
    {
        public string mTerm;
        public static implicit operator LocalizedString(string term) => new() { mTerm = term };
    }
}
