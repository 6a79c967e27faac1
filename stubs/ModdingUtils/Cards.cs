// Replacement for ModdingUtils: adding and removing a player's cards (src reaches these by reflection only).
using System.Collections.Generic;
using ModdingUtils.Extensions;
using UnboundLib.Cards;

namespace ModdingUtils.Utils
{
    public class Cards
    {
        public static Cards instance = new Cards();

        // Applies the card as a pick does; with reassign, OnReassignCard runs in place of OnAddCard.
        public void AddCardToPlayer(Player player, CardInfo card, bool reassign, string twoLetterCode, float forceDisplay, float forceDisplayDelay)
        {
            card.GetComponent<ApplyCardStats>().Apply(player, reassign);
        }

        // Removes the cards at those indices (OnRemoveCard), resets the stats, then applies the remaining
        // cards again in order (OnReassignCard, unless a card's canBeReassigned is false). Synchronous.
        public void RemoveCardsFromPlayer(Player player, int[] indices)
        {
            var data = player.data;
            var gun = data.weaponHandler.gun;
            var gunAmmo = gun.GetComponentInChildren<GunAmmo>(true);
            var gravity = player.GetComponent<Gravity>();
            var held = data.currentCards.ToArray();
            var removed = new HashSet<int>();
            foreach (int index in indices)
            {
                if (index >= 0 && index < held.Length && removed.Add(index) && held[index] != null)
                {
                    var card = held[index].GetComponent<CustomCard>();
                    if (card != null)
                    {
                        card.OnRemoveCard(player, gun, gunAmmo, data, data.healthHandler, gravity, data.block, data.stats);
                    }
                }
            }

            player.ResetStats();
            data.currentCards.Clear();
            for (int index = 0; index < held.Length; index++)
            {
                if (!removed.Contains(index) && held[index] != null)
                {
                    held[index].GetComponent<ApplyCardStats>().Apply(player, reassign: true, callCard: held[index].GetAdditionalData().canBeReassigned);
                }
            }
        }
    }
}
