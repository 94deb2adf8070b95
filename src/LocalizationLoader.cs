/*
 * Registers the English text for the mod's messages, tooltips, roll prompts, wishlist screens and
 * config panel labels in a single AddTranslation call. The entries are grouped by feature: item
 * marks, the wishlist, loot rolls, and the configuration panel used by the launcher and the
 * picker. Each key is the token without its leading $. Where a sentence takes words from the
 * caller, the positions are fixed: in iff_roll_result_won, $1 is the winner, $2 is the item and $3
 * is the detail in parentheses.
 */
using System.Collections.Generic;

namespace ItemFavoriteFramework
{
    /// <summary>The English texts of the mod's $iff_ tokens; $1, $2 ... are the words the caller passes.</summary>
    internal static class LocalizationLoader
    {
        /// <summary>
        /// Adds only the English table and selects no language. The call must have run before any
        /// of these tokens is resolved for display.
        /// </summary>
        internal static void AddLocalizations()
        {
            // The keys here omit the $ that callers pass: FavoritingInput shows
            // "$iff_msg_read_only", and ConfigUI.L receives "$iff_modconfig_title" with the same
            // English text as its fallback. Renaming a key here means changing every call that
            // passes its token. In iff_roll_prompt_chat, the words /need, /greed and /pass match
            // the lowercase names RollIds.ChoiceName gives the three vote choices.
            ItemFavoriteFramework.Localization.AddTranslation("English", new Dictionary<string, string>
            {
                // marks
                { "iff_msg_cant_favorite_trash", "A trash-flagged item cannot be favorited." },
                { "iff_msg_cant_trash_favorite", "A favorited item cannot be flagged as trash." },
                { "iff_msg_read_only", "This character's favorites cannot be changed: they were saved by another version of the mod." },
                { "iff_tooltip_favorited", "Favorited" },
                { "iff_tooltip_favorited_slot", "In a favorited slot" },
                { "iff_tooltip_trash", "Flagged as trash" },

                // wishlist
                { "iff_msg_wish_added", "$1 added to your wishlist." },
                { "iff_msg_wish_removed", "$1 removed from your wishlist." },
                { "iff_msg_wish_read_only", "Your wishlist cannot be changed: it was saved by another version of the mod." },
                { "iff_msg_wish_full", "Your wishlist is full." },
                { "iff_tooltip_wishlisted", "On your wishlist" },
                { "iff_tooltip_wanted_by", "Wanted by $1" },
                { "iff_wish_drop_nearby", "$1 from your wishlist dropped nearby." },
                { "iff_wish_in_container", "This container holds $1 from your wishlist." },
                { "iff_wishlist_title", "Wishlist" },
                { "iff_wishlist_no_character", "Load a character to edit its wishlist." },
                { "iff_wishlist_tab_mine", "My wishlist" },
                { "iff_wishlist_tab_others", "Other players" },
                { "iff_wishlist_add", "Add item..." },
                { "iff_wishlist_empty", "Your wishlist is empty. Hold Alt + Shift and click an item, or use Add item." },
                { "iff_wishlist_auto_need", "Auto Need" },
                { "iff_wishlist_auto_need_long", "Vote Need automatically" },
                { "iff_wishlist_edit", "Edit" },
                { "iff_wishlist_others_none", "No other player on this server shares a wishlist." },
                { "iff_wishlist_others_off", "This server does not share wishlists." },
                { "iff_wishlist_no_conditions", "No installed mod adds conditions for this item; any one of it matches." },
                { "iff_wishlist_save", "Save" },
                { "iff_wishlist_cancel", "Cancel" },
                { "iff_wishlist_any", "Any" },
                { "iff_wishlist_sharing_unavailable", "not shared (the server does not share wishlists)" },
                { "iff_wishlist_sharing_on", "shared with everyone on this server" },
                { "iff_wishlist_sharing_off", "not shared (ShareWishlist is off)" },

                // loot rolls
                { "iff_lock_rolling", "This item is being rolled for." },
                { "iff_lock_reserved", "This item is reserved for $1 for $2." },
                { "iff_hover_rolling", "Being rolled for" },
                { "iff_hover_reserved_you", "Reserved for you ($1)" },
                { "iff_hover_reserved", "Reserved for $1 ($2)" },
                { "iff_roll_chat_prefix", "[Loot roll]" },
                { "iff_roll_prompt_short", "Loot roll: $1" },
                { "iff_roll_prompt_chat", "Roll for $1: type /need, /greed or /pass within $2 seconds." },
                { "iff_roll_on_wishlist", "on your wishlist" },
                { "iff_roll_choice_need", "Need" },
                { "iff_roll_choice_greed", "Greed" },
                { "iff_roll_choice_pass", "Pass" },
                { "iff_roll_choice_none", "No vote" },
                { "iff_roll_you_chose", "You chose $1" },
                { "iff_roll_result_won", "$1 won $2 ($3)." },
                { "iff_roll_you_won", "You won $1!" },
                { "iff_roll_result_all_passed", "Everyone passed on $1." },
                { "iff_roll_result_cancelled", "The roll for $1 was cancelled." },
                { "iff_roll_inventory_full", "Your inventory is full; $1 stays reserved for you." },
                { "iff_roll_taken_while_rolling", "$1 took $2 while it was being rolled for." },
                { "iff_roll_taken_reserved", "$1 took $2, which was reserved for $3." },
                { "iff_roll_window_title", "Loot rolls" },
                { "iff_roll_greed_all", "Greed all" },
                { "iff_roll_pass_all", "Pass all" },
                { "iff_roll_window_more", "+ more rolls waiting" },

                // configuration panel
                { "iff_modconfig_title", "Mod Config" },
                { "iff_modconfig_button", "Mod Config" },
                { "iff_picker_search", "Search" },
                { "iff_picker_more", "more" },
            });
        }
    }
}
