/*
 * Holds command-line settings as a list of items. parseArguments splits each -param=value argument
 * at its first '=', finds the item whose Param matches while ignoring case, and lets that item's
 * Parse convert and check the text. It stops at the first rejected value, and otherwise fails if
 * any mandatory item still has a null Value. Afterwards the indexer reads or writes values by the
 * item's Name, not its Param, also ignoring case. ConfigItemInteger narrows an item to a whole
 * number in an inclusive range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lordalix.Config
{
    public class ConfigItem
    {
        public string Name { get; set; }
        public string Param { get; set; }
        public string Description { get; set; }
        public bool Mandatory { get; set; }
        /// <summary>
        /// Stays null until a parse or the indexer sets it, and null is what marks a mandatory item
        /// as missing.
        /// </summary>
        public object Value { get; set; }

        public ConfigItem(string name, string param, string description, bool mandatory)
        {
            Name = name;
            Param = param;
            Description = description;
            Mandatory = mandatory;
        }

        /// <summary>
        /// Takes the text given on the command line, returns an error message or null
        /// </summary>
        public virtual string Parse(string text)
        {
            // Stores the raw text and never rejects it, so "-server=" sets an empty string, which
            // is not null and satisfies the mandatory check.
            Value = text;
            return null;
        }
    }

    public class ConfigItemInteger : ConfigItem
    {
        /// <summary>
        /// The defaults span the whole int range, so without set bounds only non-numeric text is
        /// rejected.
        /// </summary>
        public int Minimum { get; set; } = int.MinValue;
        public int Maximum { get; set; } = int.MaxValue;

        public ConfigItemInteger(string name, string param, string description, bool mandatory) : base(name, param, description, mandatory)
        {
        }

        public override string Parse(string text)
        {
            if (!int.TryParse(text, out int number))
            {
                return $"Parameter '-{Param}' is no whole number: '{text}'";
            }
            // Both bounds are inclusive: with 1 and 65535, the value 65535 passes and 65536 fails.
            if (number < Minimum || number > Maximum)
            {
                return $"Parameter '-{Param}' must lie between {Minimum} and {Maximum}: '{text}'";
            }
            // Value is only assigned on success, so a rejected text leaves any earlier value in
            // place.
            Value = number;
            return null;
        }
    }

    public class Config
    {
        public static Config Instance { get; } = new Config();

        public List<ConfigItem> Items { get; } = new List<ConfigItem>();

        public object this[string name]
        {
            get { return Find(name)?.Value; }
            // The setter needs a name that exists, because Find returns null for an unknown name;
            // the getter returns null for one instead.
            set { Find(name).Value = value; }
        }

        private ConfigItem Find(string name)
        {
            // Matches on Name and not Param; with duplicate names the first item in the list wins.
            return Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads arguments written as -param=value into the items
        /// </summary>
        public bool parseArguments(string[] args, out string errorMessage)
        {
            errorMessage = null;
            foreach (string arg in args)
            {
                int split = arg.IndexOf('=');
                // All leading dashes are trimmed, so "-port", "--port" and "port" name the same
                // item; "-secpw=cD1x==" gives param "secpw" and value "cD1x==".
                string param = (split < 0 ? arg : arg.Substring(0, split)).TrimStart('-');
                ConfigItem item = Items.FirstOrDefault(i => string.Equals(i.Param, param, StringComparison.OrdinalIgnoreCase));
                // Unknown parameters and arguments without '=' are skipped silently and are not
                // errors.
                if (item == null || split < 0)
                {
                    continue;
                }
                errorMessage = item.Parse(arg.Substring(split + 1));
                if (errorMessage != null)
                {
                    return false;
                }
            }

            // Runs only after every argument is read and reports the first missing item in list
            // order.
            ConfigItem missing = Items.FirstOrDefault(i => i.Mandatory && i.Value == null);
            if (missing != null)
            {
                errorMessage = $"Missing mandatory parameter '-{missing.Param}' ({missing.Description})";
                return false;
            }
            return true;
        }
    }
}
