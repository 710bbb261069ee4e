/*
 * Caches worlds by upper-cased name, loading them from disk or generating them on first request.
 * GetWorld checks the name before touching the cache. Its ban check runs after loading, so a
 * refused request still leaves the world cached.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using Lidgren.Network;

namespace GrowaloneServerV1
{
    // Worlds manager
    public class WorldDatabase
    {
        #region Fields
        /// <summary>
        /// Keys are upper-case names. Entries are never removed here, so every visited world stays
        /// in memory and is written by Save.
        /// </summary>
        public Dictionary<string, World> worlds = new Dictionary<string, World>();
        public Random random = new Random();
        #endregion

        public int GetWorldCount() { return worlds.Count; }

        public World GenerateWorld(string name)
        {
            return World.Generate(name);
        }

        /// <summary>
        /// A name longer than 24 returns null, while bad characters and EXIT throw. For example,
        /// "my world" becomes "MY WORLD", whose space matches the regex and throws.
        /// </summary>
        public World GetWorld(string str, int rankLevel)
        {
            if (str.Length > 24) return null;
            
            // Regex and Detection 
            Regex rgx = new Regex("[^A-Z0-9]");
            string name = str.ToUpper();
            if (rgx.IsMatch(name))
            {
                throw new Exception("Only letters and numbers are allowed in World Names.");
            }
            if(name == "EXIT")
            {
                throw new Exception("Exit from what? Click `wBack`` if you're done playing.");
            }

            if (String.IsNullOrEmpty(name))
                return GetWorld("START", rankLevel);
            if (!worlds.ContainsKey(name))
                if (System.IO.File.Exists("worlds/world_" + name + ".lvl"))
                    worlds[name] = World.LoadFile(name);
                else
                    worlds[name] = World.Generate(name);

            // Rank 10 or more passes the ban; LoadIfPossible uses 1337 for this.
            if(worlds[name].Banned && rankLevel < 10)
                throw new Exception("That world is inaccessible.");

            return worlds[name];
        }

        public void Save()
        {
            Console.WriteLine("Saving worlds...");
            foreach (KeyValuePair<string, World> pair in worlds)
            {
                pair.Value.Save();
            }
            Console.WriteLine("Worlds saved!");
        }

        public void LoadIfPossible()
        {
            GetWorld("TEST", 1337);
            GetWorld("MAIN", 1337);
            GetWorld("NEW", 1337);
            GetWorld("START", 1337);
        }
    }
}
