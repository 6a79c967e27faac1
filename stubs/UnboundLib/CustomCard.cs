// Replacement for UnboundLib: CustomCard, a card class built into a card asset that the game offers.
using System;
using UnityEngine;

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        protected abstract string GetTitle();

        protected abstract string GetDescription();

        protected abstract CardInfo.Rarity GetRarity();

        protected abstract CardThemeColor.CardThemeColorType GetTheme();

        protected abstract GameObject GetCardArt();

        protected abstract CardInfoStat[] GetStats();

        protected virtual GameObject GetCardBase()
        {
            return new GameObject("Card Base");
        }

        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
        }

        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
        }

        public abstract void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats);

        public abstract void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats);

        public virtual void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }

        // Builds the card asset for T and adds it to the cards the game offers (GameFlow.Cards).
        public static void BuildCard<T>(Action<CardInfo> callback = null) where T : CustomCard
        {
            // GetCardBase is an instance method: a throwaway T on a hidden asset (no messages) provides it.
            var maker = new GameObject("__CardMaker");
            EngineLoop.MakeAsset(maker);
            GameObject cardObject;
            try
            {
                cardObject = maker.AddComponent<T>().GetCardBase();
            }
            finally
            {
                DestroyImmediate(maker);
            }

            // An asset before any component is added, so no Awake/OnEnable/Start runs on the card.
            EngineLoop.MakeAsset(cardObject);
            var cardInfo = Ensure<CardInfo>(cardObject);
            var gun = Ensure<Gun>(cardObject);
            var cardStats = Ensure<ApplyCardStats>(cardObject);
            var statModifiers = Ensure<CharacterStatModifiers>(cardObject);
            var block = Ensure<Block>(cardObject);
            var card = cardObject.AddComponent<T>();

            string title = card.GetTitle();
            cardObject.name = "__" + title; // stable and unique: Mirror finds cards by Object.name
            cardInfo.cardName = title;
            cardInfo.cardDescription = card.GetDescription();
            cardInfo.rarity = card.GetRarity();
            cardInfo.colorTheme = card.GetTheme();
            cardInfo.cardStats = card.GetStats() ?? new CardInfoStat[0];
            cardInfo.cardArt = card.GetCardArt();

            card.SetupCard(cardInfo, gun, cardStats, statModifiers);
            card.SetupCard(cardInfo, gun, cardStats, statModifiers, block);
            callback?.Invoke(cardInfo);
            GameFlow.Cards.Add(cardInfo);
        }

        private static C Ensure<C>(GameObject target) where C : Component
        {
            var existing = target.GetComponent<C>();
            return existing != null ? existing : target.AddComponent<C>();
        }
    }
}
