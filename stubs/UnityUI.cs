// Stand-ins for Unity's UI (UnityEngine.UI), TextMeshPro (TMPro) and Unity Localization
// (UnityEngine.Localization, UnityEngine.ResourceManagement), with only the members that
// EnemyReport, the example and the tests call. They keep state; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Button : Behaviour
    {
        public Image image;
        public bool interactable = true;
        /// <summary>
        /// Unity's Button exposes onClick as a ButtonClickedEvent used through AddListener, not a
        /// plain Action, and has no Click method; here only Click fires it.
        /// </summary>
        public Action onClick;

        /// <summary>A click by the host's part: as in Unity, only an active, interactable button reacts.</summary>
        public bool Click()
        {
            if (!isActiveAndEnabled || !interactable) return false;
            onClick?.Invoke();
            return true;
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512 }

    public class TextMeshProUGUI : Behaviour
    {
        public string text { get; set; } = "";
        public float fontSize = 36;
        public Color color = Color.white;
        public HorizontalAlignmentOptions horizontalAlignment = HorizontalAlignmentOptions.Left;
        public VerticalAlignmentOptions verticalAlignment = VerticalAlignmentOptions.Top;
        public bool enableAutoSizing;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public void SetText(string text) => this.text = text;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>
    /// This is a class here, while Unity's AsyncOperationHandle&lt;T&gt; is a struct. Complete is
    /// this stub's own method and raises Completed at once.
    /// </summary>
    public class AsyncOperationHandle<T>
    {
        public bool IsDone { get; internal set; }
        public T Result { get; internal set; }
        public event Action<AsyncOperationHandle<T>> Completed;

        internal void Complete(T result)
        {
            Result = result;
            IsDone = true;
            Completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName;
        public static implicit operator TableReference(string name) => new() { TableCollectionName = name };
    }

    public struct TableEntryReference
    {
        public string Key;
        public static implicit operator TableEntryReference(string key) => new() { Key = key };
    }

    public class StringTableEntry
    {
        public string Value { get; set; }
    }
}

namespace UnityEngine.Localization
{
    public class LocaleIdentifier
    {
        public string Code { get; }
        public LocaleIdentifier(string code) => Code = code;
    }

    public class Locale
    {
        public LocaleIdentifier Identifier { get; set; }
    }

    public class LocalizedString
    {
        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(TableReference.TableCollectionName) || string.IsNullOrEmpty(TableEntryReference.Key);
    }
}

namespace UnityEngine.Localization.Settings
{
    public enum FallbackBehavior { UseProjectSettings, DontUseFallback, UseFallback }

    public interface ILocalesProvider
    {
        Locale GetLocale(LocaleIdentifier identifier);
    }

    public class LocalesProvider : ILocalesProvider
    {
        public readonly List<Locale> Locales = new();
        public Locale GetLocale(LocaleIdentifier identifier) => Locales.FirstOrDefault(locale => locale.Identifier.Code == identifier.Code);
    }

    public class LocalizedStringDatabase
    {
        public struct TableEntryResult
        {
            public StringTableEntry Entry { get; internal set; }
        }

        /// <summary>The host's part puts its strings here, by table, entry key and locale code.</summary>
        public readonly Dictionary<(string table, string key, string locale), string> strings = new();

        /// <summary>
        /// The fallback argument is ignored, and the handle comes back already done, with a null
        /// Entry when no exact match exists. Unity's database can finish later and can fall back to
        /// another locale.
        /// </summary>
        public AsyncOperationHandle<TableEntryResult> GetTableEntryAsync(TableReference table, TableEntryReference entry, Locale locale, FallbackBehavior fallback)
        {
            AsyncOperationHandle<TableEntryResult> handle = new();
            bool found = strings.TryGetValue((table.TableCollectionName, entry.Key, locale.Identifier.Code), out string value);
            handle.Complete(new TableEntryResult { Entry = found ? new StringTableEntry { Value = value } : null });
            return handle;
        }
    }

    public class LocalizationSettings
    {
        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation { get; private set; }
        public static ILocalesProvider AvailableLocales { get; private set; }
        public static LocalizedStringDatabase StringDatabase { get; private set; }

        /// <summary>Starts the stand-in's localization anew with these locale codes.</summary>
        public static void Reset(params string[] locale_codes)
        {
            LocalesProvider locales = new();
            locales.Locales.AddRange(locale_codes.Select(code => new Locale { Identifier = new LocaleIdentifier(code) }));
            AvailableLocales = locales;
            StringDatabase = new LocalizedStringDatabase();
            InitializationOperation = new AsyncOperationHandle<LocalizationSettings>();
            InitializationOperation.Complete(new LocalizationSettings());
        }
    }
}
