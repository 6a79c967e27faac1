// Replacement for ModdingUtils: the additional data kept for each card.
using System.Runtime.CompilerServices;

namespace ModdingUtils.Extensions
{
    public class CardInfoAdditionalData
    {
        public bool canBeReassigned = true;
    }

    public static class CardInfoExtension
    {
        private static readonly ConditionalWeakTable<CardInfo, CardInfoAdditionalData> data =
            new ConditionalWeakTable<CardInfo, CardInfoAdditionalData>();

        // One object per card, created on first use.
        public static CardInfoAdditionalData GetAdditionalData(this CardInfo card)
        {
            return data.GetOrCreateValue(card);
        }
    }
}
