/*
 * Runs one trivia round as a global event. On start it loads the questions, reads the answer time
 * limit and shouts a random question. Each update checks the elapsed time against that limit, and
 * each chat message is tested with IsCorrectAnswer. The first correct answer or the timeout sets
 * _questionAnswered, which blocks any further handling, and then calls Stop. OnEventStop clears
 * the round's state and reports the end to EventManagerCore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AuroraEventManager.Core;
using AuroraEventManager.Data;
using Random = System.Random;

namespace AuroraEventManager.Events
{
    public class TriviaEvent : BaseEvent
    {
        public override string EventId => "trivia";
        public override string EventName => "Trivia Event";

        /// <summary>
        /// Null means no question is live; both update and chat handling return early on null.
        /// </summary>
        private TriviaQuestion _currentQuestion;
        /// <summary>
        /// Holds Unity's Time.time in seconds from when the question was shouted, so the limit it
        /// is compared against is treated as seconds.
        /// </summary>
        private float _questionStartTime;
        private Random _random = new Random();
        /// <summary>
        /// Resolves the round once: after it is set, later chat messages and update ticks return
        /// early, so there is only one winner or one timeout shout.
        /// </summary>
        private bool _questionAnswered;
        /// <summary>
        /// Copied from plugin config at each start, so a changed setting applies from the next
        /// round.
        /// </summary>
        private int _answerTimeLimit;

        /// <summary>
        /// Maps an item name to the largest quantity one win can give; the item is picked uniformly
        /// by key, so these numbers do not weight the pick.
        /// </summary>
        private static Dictionary<string, int> _rewardPool = new Dictionary<string, int>
        {
            { "Wood", 500 }, { "Stone", 300 }, { "FineWood", 200 }, { "ElderBark", 150 },
            { "RoundLog", 100 }, { "YggdrasilWood", 50 }, { "Resin", 100 }, { "Coal", 50 },
            { "Tar", 30 }, { "Ooze", 30 }, { "Guck", 20 }, { "LeatherScraps", 80 },
            { "DeerHide", 30 }, { "WolfPelt", 15 }, { "LoxPelt", 10 }, { "ScaleHide", 15 },
            { "Copper", 40 }, { "CopperOre", 60 }, { "Tin", 40 }, { "TinOre", 60 },
            { "Bronze", 30 }, { "Iron", 25 }, { "IronScrap", 40 }, { "Silver", 20 },
            { "SilverOre", 30 }, { "BlackMetal", 15 }, { "BlackMetalScrap", 25 }, { "Flametal", 8 },
            { "FlametalOre", 12 }, { "Crystal", 20 }, { "Obsidian", 30 }, { "Chitin", 25 },
            { "BlackMarble", 30 }, { "LinenThread", 20 }, { "JuteRed", 15 }, { "DragonTear", 3 },
            { "TrophyDeer", 5 }, { "TrophyBoar", 5 }, { "TrophyNeck", 5 }, { "TrophyGreydwarf", 5 },
            { "kg_EnchantScroll_Weapon_F", 3 }, { "kg_EnchantScroll_Armor_F", 3 },
            { "kg_EnchantScroll_Weapon_D", 3 }, { "kg_EnchantScroll_Armor_D", 3 },
            { "kg_EnchantScroll_Weapon_C", 2 }, { "kg_EnchantScroll_Armor_C", 2 },
            { "kg_EnchantScroll_Weapon_B", 2 }, { "kg_EnchantScroll_Armor_B", 2 },
            { "kg_EnchantScroll_Weapon_A", 1 }, { "kg_EnchantScroll_Armor_A", 1 },
            { "kg_EnchantScroll_Weapon_S", 1 }, { "kg_EnchantScroll_Armor_S", 1 },
            { "kg_EnchantScroll_Weapon_Blessed_F", 2 }, { "kg_EnchantScroll_Armor_Blessed_F", 2 },
            { "kg_EnchantScroll_Weapon_Blessed_D", 2 }, { "kg_EnchantScroll_Armor_Blessed_D", 2 },
            { "kg_EnchantScroll_Weapon_Blessed_C", 1 }, { "kg_EnchantScroll_Armor_Blessed_C", 1 },
            { "kg_EnchantScroll_Weapon_Blessed_B", 1 }, { "kg_EnchantScroll_Armor_Blessed_B", 1 },
            { "kg_EnchantScroll_Weapon_Blessed_A", 1 }, { "kg_EnchantScroll_Armor_Blessed_A", 1 },
            { "kg_EnchantScroll_Weapon_Blessed_S", 1 }, { "kg_EnchantScroll_Armor_Blessed_S", 1 }
        };

        public TriviaEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 15,
                MinPlayers = 1,
                IsGlobalEvent = true
            };
        }

        public override bool CanStart()
        {
            // The base checks run first, and the trivia toggle must also be on.
            return base.CanStart() && AuroraEventManagerPlugin.EnableTrivia.Value;
        }

        protected override void OnEventStart()
        {
            // Called before AskQuestion so GetRandomQuestion has questions to draw from.
            TriviaQuestions.Initialize();
            _answerTimeLimit = AuroraEventManagerPlugin.TriviaAnswerTime.Value;
            AskQuestion();
        }

        protected override void OnEventStop()
        {
            _currentQuestion = null;
            _questionAnswered = false;
            // The null-conditional lets the stop go through even when no core instance exists.
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            if (_currentQuestion == null || _questionAnswered) return;

            // Example: the question is shown at 100.0 with a limit of 30; at 130.0 elapsed is 30,
            // which meets >=, so the round expires.
            float elapsed = Time.time - _questionStartTime;
            if (elapsed >= _answerTimeLimit)
            {
                OnTimeExpired();
            }
        }

        public override void OnPlayerChat(string playerName, string message)
        {
            if (!IsActive || _currentQuestion == null || _questionAnswered) return;

            if (_currentQuestion.IsCorrectAnswer(message))
            {
                OnCorrectAnswer(playerName);
            }
        }

        private void AskQuestion()
        {
            _currentQuestion = TriviaQuestions.GetRandomQuestion();
            // With nothing to ask, the event stops at once instead of staying active with no
            // question to answer.
            if (_currentQuestion == null)
            {
                UnityEngine.Debug.LogWarning("[AuroraEventManager] No trivia questions available!");
                Stop();
                return;
            }

            _questionStartTime = Time.time;
            _questionAnswered = false;

            string categoryPrefix = $"[{_currentQuestion.Category}]";
            SendEventShout($"[TRIVIA] {categoryPrefix} {_currentQuestion.Question}", "green");

            UnityEngine.Debug.Log($"[AuroraEventManager] Trivia question: {_currentQuestion.Question}");
        }

        private void OnCorrectAnswer(string playerName)
        {
            // Set before the shout and Stop so any message handled later in the same round cannot
            // win as well.
            _questionAnswered = true;

            // Pick a random reward from pool
            List<string> rewardKeys = new List<string>(_rewardPool.Keys);
            string rewardName = rewardKeys[_random.Next(rewardKeys.Count)];
            int maxQuantity = _rewardPool[rewardName];
            // Random.Next excludes its upper bound, so the max is inclusive here: Flametal (8)
            // gives 1 to 8, and an entry of 1 always gives exactly 1.
            int quantity = _random.Next(1, maxQuantity + 1);

            SendEventShout($"[TRIVIA] Congratulations <color=yellow>{playerName}</color>! You answered correctly and won <color=orange>{quantity}x {rewardName}</color>!", "green");
            GiveRewardToPlayer(playerName, rewardName, quantity);

            UnityEngine.Debug.Log($"[AuroraEventManager] {playerName} answered correctly and received {quantity}x {rewardName}");

            Stop();
        }

        private void OnTimeExpired()
        {
            _questionAnswered = true;
            // The first accepted answer is shown as the answer; an empty list shows "unknown"
            // instead of throwing.
            string answer = _currentQuestion.AcceptedAnswers.Count > 0 ? _currentQuestion.AcceptedAnswers[0] : "unknown";
            SendEventShout($"[TRIVIA] Time's up! No one answered correctly. The answer was: <color=yellow>{answer}</color>", "orange");
            UnityEngine.Debug.Log($"[AuroraEventManager] Trivia time expired. Answer was: {answer}");
            Stop();
        }
    }
}
