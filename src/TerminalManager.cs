/*
 * Registers the mod's console commands when Init runs. The wishlist and import commands are
 * written out inline. The clear and vote commands come from two helpers, Clear and Vote, so each
 * group shares one description and reply pattern. Every command writes a single reply line back to
 * the terminal that ran it.
 */
using System;

namespace ItemFavoriteFramework
{
    /// <summary>The mod's console commands; chat runs "/need", "/greed" and "/pass" through the same commands.</summary>
    internal static class TerminalManager
    {
        internal static void Init()
        {
            new Terminal.ConsoleCommand("iff-wishlist", "Opens the wishlist editor.", args =>
            {
                WishlistPanel.Open();
                // IsOpen is read after Open, so the reply tells whether the editor actually
                // opened.
                args.Context.AddString(WishlistPanel.IsOpen ? "Opened the wishlist editor." : "The wishlist editor cannot open without a loaded game.");
            });

            new Terminal.ConsoleCommand("iff-import-qss", "[force] Imports Quick Stack Store's favorite slots, favorites and trash for this character.", args =>
            {
                // Args[0] is the command name, so only "iff-import-qss force" sets force; the
                // comparison is case-sensitive, so "Force" does not.
                QssImport.Result result = QssImport.Run(args.Length > 1 && args.Args[1] == "force");
                // Imported is checked before Failed, and a result that is neither is reported as
                // skipped; the result itself supplies the detail text.
                args.Context.AddString((result.Imported ? "Imported: " : result.Failed ? "Import failed: " : "Import skipped: ") + result);
            });

            Clear("iff-clear-favorites", "favorites", Marks.ClearFavorites);
            Clear("iff-clear-trash", "trash flags", Marks.ClearTrash);
            Clear("iff-clear-slots", "favorited slots", Marks.ClearSlots);
            Clear("iff-clear-wishlist", "wishlist", Wishlists.Clear);

            Vote("need", RollChoice.Need);
            Vote("greed", RollChoice.Greed);
            Vote("pass", RollChoice.Pass);
        }

        /// <summary>
        /// The clear delegate returns false when nothing was cleared, and that choice selects the
        /// reply; for example, "iff-clear-trash" with no character loaded answers "Could not clear
        /// the trash flags…".
        /// </summary>
        private static void Clear(string command, string what, Func<bool> clear)
        {
            new Terminal.ConsoleCommand(command, "Clears this character's " + what + ".", args =>
                args.Context.AddString(clear()
                    ? "Cleared this character's " + what + "."
                    : "Could not clear the " + what + ": no character is loaded, or its data is read-only."));
        }

        private static void Vote(string command, RollChoice choice)
        {
            new Terminal.ConsoleCommand(command, "Votes " + command + " on the oldest open loot roll.", args =>
            {
                // Oldest may find no open roll; the Vote result decides the reply, and roll.Name
                // is read only after Vote has returned true.
                ClientRoll roll = RollClient.Oldest();
                args.Context.AddString(RollClient.Vote(roll, choice)
                    ? "Voted " + command + " on " + roll.Name + "."
                    : "There is no open loot roll to vote on.");
            });
        }
    }
}
