/*
 * Runs a 60-second chat guessing game. Start picks a secret number and announces it. Each chat
 * line that parses as an integer from 1 to 100 is recorded per player. An exact hit pays the
 * jackpot at once and stops the event. Otherwise the update timer stops it at 60 seconds. On stop,
 * the closest guess within 5 earns scaled coins unless the jackpot was already paid. _jackpotWon
 * is the shared flag that blocks further guesses, timer checks and a second payout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AuroraEventManager.Core;

namespace AuroraEventManager.Events
{
    // ==================== Guess the Number Event ====================
    public class GuessNumberEvent : BaseEvent
    {
        public override string EventId => "guess_number";
        public override string EventName => "Guess the Number";

        /// <summary>
        /// Set only in OnEventStart and compared against guesses until the event ends.
        /// </summary>
        private int _targetNumber;
        private float _eventStartTime;
        /// <summary>
        /// Drives the timeout only. The start announcement writes "60 seconds" as literal text, so
        /// the two must be changed together.
        /// </summary>
        private float _eventDuration = 60f;
        /// <summary>
        /// Keyed by player name, so a later valid guess replaces that player's earlier one. Only
        /// the last guess counts toward the closest-winner pass.
        /// </summary>
        private Dictionary<string, int> _playerGuesses = new Dictionary<string, int>();
        private bool _jackpotWon = false;

        public GuessNumberEvent()
        {
            Config = new EventConfig
            {
                Enabled = true,
                Weight = 8,
                MinPlayers = 1,
                IsGlobalEvent = true,
                RequiresTargetPlayer = false
            };
        }

        public override bool CanStart()
        {
            return base.CanStart() && AuroraEventManagerPlugin.EnableGuessNumber.Value;
        }

        protected override void OnEventStart()
        {
            // The int overload of Range excludes its upper bound, so 101 yields values 1 through
            // 100.
            _targetNumber = UnityEngine.Random.Range(1, 101); // 1-100
            _eventStartTime = Time.time;
            _playerGuesses.Clear();
            _jackpotWon = false;

            string announcement = $"<color=#FFD700>[GUESS THE NUMBER]</color> I'm thinking of a number between <color=#00FF00>1</color> and <color=#00FF00>100</color>! " +
                                  $"<color=#FFFF00>SHOUT your guess!</color> You have <color=#FF6600>60 seconds</color>! " +
                                  $"Jackpot for exact match: <color=#FFD700>5000 Coins + a random potion + 5 ReturnScroll!</color>";
            SendEventShout(announcement);

            Debug.Log($"[AuroraEventManager] Guess the Number started. Target: {_targetNumber}");
        }

        /// <summary>
        /// When the jackpot was paid, DetermineWinner is skipped so no second coin reward is
        /// issued.
        /// </summary>
        protected override void OnEventStop()
        {
            if (!_jackpotWon)
            {
                DetermineWinner();
            }
            EventManagerCore.Instance?.OnEventEnded(this);
        }

        protected override void OnEventUpdate()
        {
            // Once the jackpot is won, the timeout shout and a second Stop are suppressed.
            if (_jackpotWon) return;

            if (Time.time - _eventStartTime >= _eventDuration)
            {
                SendEventShout($"<color=#FFD700>[GUESS THE NUMBER]</color> Time's up! The number was <color=#00FF00>{_targetNumber}</color>!");
                Stop();
            }
        }

        public override void OnPlayerChat(string playerName, string message)
        {
            if (_jackpotWon) return;

            string trimmed = message.Trim();
            if (int.TryParse(trimmed, out int guess))
            {
                // Out-of-range numbers are dropped without touching the player's previous guess.
                if (guess < 1 || guess > 100) return;

                _playerGuesses[playerName] = guess;
                Debug.Log($"[AuroraEventManager] {playerName} guessed {guess}");

                if (guess == _targetNumber)
                {
                    _jackpotWon = true;
                    string jackpotMsg = $"<color=#FFD700>★★★ JACKPOT! ★★★</color> <color=#FFFF00>{playerName}</color> guessed the exact number <color=#00FF00>{_targetNumber}</color>! " +
                                        $"Reward: <color=#FFD700>5000 Coins, a random potion, 5 ReturnScroll!</color>";
                    SendEventShout(jackpotMsg);
                    RewardHandler.GiveItemToPlayer(playerName, "Coins", 5000);
                    // The second jackpot item is whatever item name
                    // DeadItemSanitizer.Replacement() returns.
                    RewardHandler.GiveItemToPlayer(playerName, DeadItemSanitizer.Replacement(), 1);
                    RewardHandler.GiveItemToPlayer(playerName, "ReturnScroll", 5);
                    Stop();
                }
            }
        }

        /// <summary>
        /// Because an exact guess always takes the jackpot path, any distance seen here is at least
        /// 1.
        /// </summary>
        private void DetermineWinner()
        {
            if (_playerGuesses.Count == 0)
            {
                SendEventShout($"<color=#FFD700>[GUESS THE NUMBER]</color> No valid guesses were made!");
                return;
            }

            string winnerName = null;
            int closestDistance = int.MaxValue;

            foreach (var kvp in _playerGuesses)
            {
                int distance = Math.Abs(kvp.Value - _targetNumber);
                // A strict less-than keeps the first-enumerated player on ties. With target 42,
                // guesses 39 and 45 are both off by 3, and only one of them gets the 500 coins.
                if (distance < closestDistance && distance <= 5) // Must be within 5 to even count as close
                {
                    closestDistance = distance;
                    winnerName = kvp.Key;
                }
            }

            if (winnerName == null)
            {
                SendEventShout($"<color=#FFD700>[GUESS THE NUMBER]</color> No one was close enough! The number was <color=#00FF00>{_targetNumber}</color>.");
                return;
            }

            // Reward scales with closeness
            int coins = 0;
            // Maps distances 1 to 5 onto 2000, 1000, 500, 200 and 100 coins.
            switch (closestDistance)
            {
                case 1:
                    coins = 2000;
                    break;
                case 2:
                    coins = 1000;
                    break;
                case 3:
                    coins = 500;
                    break;
                case 4:
                    coins = 200;
                    break;
                case 5:
                    coins = 100;
                    break;
            }

            // Coins stay 0 only for a distance outside 1 to 5, which the filter above already
            // excludes.
            if (coins > 0)
            {
                int guess = _playerGuesses[winnerName];
                string resultMsg = $"<color=#FFD700>[GUESS THE NUMBER]</color> <color=#FFFF00>{winnerName}</color> was closest with <color=#00FF00>{guess}</color>! " +
                                   $"(Number was {_targetNumber}, off by {closestDistance}) Reward: <color=#FFD700>{coins} Coins!</color>";
                SendEventShout(resultMsg);
                RewardHandler.GiveItemToPlayer(winnerName, "Coins", coins);
            }
        }
    }
}
