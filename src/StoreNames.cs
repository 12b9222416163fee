/*
 * Turns a typed order line into an index into the Gun table, an ammo flag and an amount. Read
 * lowercases the line, splits it into words and drops a leading "buy", then hands the words, run
 * together, to Find; when the last word is a short number, that first try takes exact names only.
 * If it fails and the last word is a short number, Read retries without that word and keeps the
 * number as the amount. Find holds no state. It checks exact names before
 * prefixes and plain gun names before the reload names that AmmoNames builds, so the first hit in
 * table order wins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalmeNix {

    // Phrase reader for the gun names. The words of a line are joined and matched first by
    // exact name, then by a prefix of three or more letters, so "winchest" still reads
    // "winchester". A trailing number of up to three digits gives the amount.
    public static class StoreNames {
        // gun: 0 m1911 1 desert eagle 2 vector 3 ak-47 4 m4a1-s 5 winchester 6 m249 7 magnum.
        static readonly string[][] Gun = {
            new[] { "m1911", "1911", "colt" },
            new[] { "deserteagle", "deagle", "eagle" },
            new[] { "vector" },
            new[] { "ak47", "ak" },
            new[] { "m4a1s", "m4a1", "m4" },
            new[] { "winchester" },
            new[] { "m249", "249" },
            new[] { "magnum", "revolver" },
        };

        // A word that turns a gun name into its reload - "deaglemag".
        static readonly string[] AmmoWords = {
            "mag", "mags", "magazine", "magazines", "ammo", "rounds", "bullets", "clip", "drum", "box",
        };

        // Reload names that do not build from AmmoWords.
        static readonly string[][] AmmoExtra = {
            new string[0],
            new string[0],
            new string[0],
            new string[0],
            new string[0],
            new[] { "riflerounds", "rifleammo", "riflebullets" },
            new string[0],
            new string[0],
        };

        // True when the line's words make a gun order, with the gun, whether it is ammo, and
        // the amount.
        public static bool Read(string sentence, out int gun, out bool ammo, out int amount) {
            // The outs are reset first, so a false return leaves gun at -1, ammo false and amount
            // 1.
            gun = -1;
            ammo = false;
            amount = 1;

            // Letters and digits form words, whitespace ends them and anything else is dropped.
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            // The appended space flushes the last word. A null sentence concatenates to a single
            // space, gives no words and returns false.
            foreach (char raw in sentence + " ") {
                char c = char.ToLowerInvariant(raw);
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) {
                    word.Append(c);
                } else if (char.IsWhiteSpace(c) && word.Length > 0) {
                    words.Add(word.ToString());
                    word.Clear();
                }
            }
            if (words.Count > 0 && words[0] == "buy") words.RemoveAt(0); // the game's own word for ordering

            // More than five words stay chat.
            if (words.Count == 0 || words.Count > 5) return false;

            // The joined line is tried before any number is split off, so "ak 47" reads as the gun
            // ak47 rather than "ak" with an amount of 47. With a number last it must be a whole
            // name, so "ak 4" is not read as the start of "ak47".
            if (Find(string.Concat(words), out gun, out ammo, words.Count < 2 || !IsNumber(words[words.Count - 1]))) return true;
            // At least two words are required, so a lone number is never read as an amount and the
            // words never become empty.
            if (words.Count < 2 || !IsNumber(words[words.Count - 1])) return false;
            // IsNumber allows at most three digits, so int.Parse here never sees more than 999.
            int given = int.Parse(words[words.Count - 1]);
            words.RemoveAt(words.Count - 1);
            if (!Find(string.Concat(words), out gun, out ammo)) return false;
            // For "deagle mag 3", "deaglemag3" fails, then "deaglemag" is a reload of gun 1 with
            // an amount of 3. "magnum 500" clamps to 10 and "magnum 0" clamps to 1.
            amount = Mathf.Clamp(given, 1, 10);
            return true;
        }

        static bool IsNumber(string s) => s.Length > 0 && s.Length <= 3 &&
            Array.TrueForAll(s.ToCharArray(), c => c >= '0' && c <= '9');

        // One gun's full reload names - "deaglemag".
        static IEnumerable<string> AmmoNames(int g) {
            // Every alias is joined with every ammo word, and the names are built anew on each
            // call, for example "colt" plus "ammo" gives "coltammo".
            foreach (var gname in Gun[g]) foreach (var word in AmmoWords) yield return gname + word;
            foreach (var extra in AmmoExtra[g]) yield return extra;
        }

        static bool Find(string key, out int gun, out bool ammo, bool prefixes = true) {
            gun = -1;
            ammo = false;
            if (key.Length < 2) return false;
            // Exact names first, guns before reloads.
            for (int g = 0; g < Gun.Length; g++)
                foreach (var name in Gun[g])
                    if (name == key) {
                        gun = g;
                        return true;
                    }
            for (int g = 0; g < Gun.Length; g++)
                foreach (var name in AmmoNames(g))
                    if (name == key) {
                        gun = g;
                        ammo = true;
                        return true;
                    }
            // Then a fragment of three or more letters that opens a name.
            if (key.Length < 3 || !prefixes) return false;
            for (int g = 0; g < Gun.Length; g++)
                foreach (var name in Gun[g])
                    if (name.StartsWith(key)) {
                        gun = g;
                        return true;
                    }
            // Reload prefixes are only tried when no gun name fits, so "deaglem" first matches
            // here, as a prefix of "deaglemag".
            for (int g = 0; g < Gun.Length; g++)
                foreach (var name in AmmoNames(g))
                    if (name.StartsWith(key)) {
                        gun = g;
                        ammo = true;
                        return true;
                    }
            return false;
        }
    }
}
