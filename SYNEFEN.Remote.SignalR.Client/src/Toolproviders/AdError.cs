using System;
using System.Collections.Generic;
using System.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// A directory refusal as the client sees it: one clear sentence for the
    /// helpdesk, plus the stable code and the facts needed to help them.
    /// </summary>
    internal sealed class AdError
    {
        /// <summary>
        /// Facts keep the order they were given in, and duplicates by key are kept; the indexer
        /// returns the first match.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _keys;

        internal AdError(string code, string sentence, params (string Key, string Value)[] keys)
        {
            Code = code;
            Sentence = sentence;
            // Facts with a null or empty value are dropped here, so Keys and the marker never
            // carry an empty entry. A null keys array throws.
            _keys = keys.Where(k => !string.IsNullOrEmpty(k.Value))
                .Select(k => new KeyValuePair<string, string>(k.Key, k.Value)).ToList();
        }

        /// <summary>The stable machine code, e.g. "group_membership_exists".</summary>
        public string Code { get; }

        /// <summary>The plain sentence to show.</summary>
        public string Sentence { get; }

        /// <summary>The available facts; entries with an empty value are left out.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Keys => _keys;

        /// <summary>A fact by name, ordinal-exact, or null when absent.</summary>
        public string this[string key] =>
            _keys.Where(k => k.Key == key).Select(k => k.Value).FirstOrDefault();

        /// <summary>A copy with one more fact. An empty value is skipped.</summary>
        internal AdError WithKey(string key, string value) =>
            string.IsNullOrEmpty(value)
                ? this
                : new AdError(Code, Sentence, _keys.Select(k => (k.Key, k.Value)).Append((key, value)).ToArray());

        /// <summary>The marker appended to the sentence in the full text.</summary>
        public string Marker => AdErrorMap.FormatMarker(Code, _keys);

        /// <summary>The full single-line text: the sentence followed by the marker.</summary>
        public string Text => Sentence + " " + Marker;

        /// <summary>
        /// The full text carries the marker as well as the sentence, so a caller that shows only
        /// the sentence must read Sentence and not ToString.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// A refusal by the directory, carrying the <see cref="AdError"/> it was raised with.
    /// </summary>
    internal sealed class AdRefusalException : InvalidOperationException
    {
        /// <summary>
        /// The exception message is the full text, marker included, so the code and facts survive
        /// anywhere only the message is logged.
        /// </summary>
        internal AdRefusalException(AdError error, Exception inner = null) : base(error.Text, inner)
        {
            Error = error;
        }

        public AdError Error { get; }
    }

    /// <summary>
    /// A directory write that failed midway through - a multi-step membership change
    /// where one step succeeded and the next did not. The message names what was
    /// already changed, so the helpdesk knows exactly what to undo rather than being
    /// told the whole thing failed as if nothing had been done.
    /// </summary>
    internal sealed class AdPartialWriteException : InvalidOperationException
    {
        /// <summary>
        /// The message puts the inner failure between what was done and what was not, e.g. "Added X
        /// to G. &lt;directory text&gt; Setting primary group did not happen." An inner of null
        /// throws here.
        /// </summary>
        internal AdPartialWriteException(string before, string after, Exception inner, string leftBehind = null)
            : base(before + " " + inner.Message + " " + after, inner)
        {
            Before = before;
            After = after;
            // Null means nothing was deliberately left in place. A non-null value names what the
            // helpdesk may have to remove by hand.
            LeftBehind = leftBehind;
        }

        /// <summary>What was already done and which instance it was done to.</summary>
        public string Before { get; }

        /// <summary>What was in flight when it failed - the step that did not happen.</summary>
        public string After { get; }

        /// <summary>
        /// What was deliberately left behind within the failed operation, or null when
        /// nothing was.
        /// </summary>
        public string LeftBehind { get; }
    }
}
