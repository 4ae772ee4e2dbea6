using System;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Economy
{
    /// <summary>
    /// Extraction pay goes into the run's currency. Inside an extraction
    /// completion the gain is scaled by the economy event's pay multiplier;
    /// stipends keep their full amount. What an attempt earns is tracked so
    /// that a lost level can take it back (RollBackAttempt).
    /// </summary>
    internal static class CurrencyPayout
    {
        // Scope marker for the whole extraction event. A thread-local counter
        // (not a bool a Finalizer could clear out of order).
        [ThreadStatic] private static int _extractionDepth;
        /// <summary>
        /// Nonzero while CreditReward is writing, so ScaleExtraction leaves a stipend paid inside
        /// an extraction unscaled.
        /// </summary>
        [ThreadStatic] private static int _rewardDepth;
        // What the current attempt has collected, so a lost level gives it
        // back (RollBackAttempt).
        private static int _earnedThisAttempt;
        /// <summary>
        /// Set only while RollBackAttempt writes, so the Pay postfix does not count the rollback as
        /// new earnings.
        /// </summary>
        private static bool _rollingBack;

        /// <summary>Add a stipend straight to the run's currency.
        /// Master or singleplayer only. A stipend paid during a level counts as
        /// that attempt's earnings and is taken back if the level is lost.</summary>
        internal static void CreditReward(int walletUnits)
        {
            if (walletUnits <= 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            int balance = SemiFunc.StatGetRunCurrency();
            // Summed in long and capped, so a large stipend saturates at int.MaxValue instead of
            // wrapping negative.
            int next = (int)Math.Min(int.MaxValue, (long)balance + walletUnits);
            _rewardDepth++;
            try
            {
                SemiFunc.StatSetRunCurrency(next);
                if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
            }
            finally { _rewardDepth--; }
        }

        /// <summary>
        /// Inside an extraction completion the gain is scaled by the multiplier;
        /// stipends and anything outside that scope keep their intended value.
        /// </summary>
        internal static int ScaleExtraction(int current, int intended, float multiplier)
        {
            // Only gains inside an extraction scope are scaled; spending, equal values, stipends
            // and a NaN or infinite multiplier pass through unchanged.
            if (_extractionDepth <= 0 || _rewardDepth > 0 || intended <= current
                || float.IsNaN(multiplier) || float.IsInfinity(multiplier))
                return intended;
            // Only the gain is scaled and rounded; e.g. current 10, intended 20, multiplier 1.3
            // gives 13, so the result is 23. A negative multiplier yields a gain of 0.
            double gain = Math.Max(0.0, Math.Round(((long)intended - current) * multiplier));
            // current + gain is a double, so the cap applies before the cast back to int.
            return (int)Math.Min(int.MaxValue, current + gain);
        }

        /// <summary>A lost level returns what the attempt earned to the account,
        /// so a bad run that needed three tries does not pay for all three.</summary>
        internal static void RollBackAttempt()
        {
            // A client, or an attempt that earned nothing, only resets the counter.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _earnedThisAttempt <= 0)
            {
                _earnedThisAttempt = 0;
                return;
            }
            int balance = SemiFunc.StatGetRunCurrency();
            // Never goes below zero, even when the attempt earned more than the balance now holds.
            int rolledBack = Math.Max(0, balance - _earnedThisAttempt);
            // Currency units are logged as thousands; the logged amount is what was actually
            // removed, which may be less than the amount earned.
            Plugin.Log.LogInfo($"[Run] Level replayed: taking back ${(balance - rolledBack) * 1000L:N0} earned on the failed attempt.");
            _rollingBack = true;
            try
            {
                SemiFunc.StatSetRunCurrency(rolledBack);
                if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
            }
            finally
            {
                _rollingBack = false;
                // Reset in finally, so a throwing write still starts the next attempt at zero.
                _earnedThisAttempt = 0;
            }
        }

        [HarmonyPatch(typeof(ExtractionPoint), "StateComplete")]
        private static class CompleteScope
        {
            [HarmonyPrefix]
            private static void Prefix() => _extractionDepth++;

            /// <summary>
            /// A finalizer runs even if StateComplete throws, so the depth cannot stay raised; the
            /// floor at zero absorbs an unmatched decrement.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer() => _extractionDepth = Math.Max(0, _extractionDepth - 1);
        }

        [HarmonyPatch(typeof(ExtractionPoint), "StateTaxReturn")]
        private static class TaxReturnScope
        {
            [HarmonyPrefix]
            private static void Prefix() => _extractionDepth++;

            [HarmonyFinalizer]
            private static void Finalizer() => _extractionDepth = Math.Max(0, _extractionDepth - 1);
        }

        // Every change of the run's currency during a level: scale the pay and
        // record what the attempt earned.
        [HarmonyPatch(typeof(SemiFunc), "StatSetRunCurrency")]
        private static class Pay
        {
            [HarmonyPrefix]
            private static void Prefix(ref int value, out int __state)
            {
                // -1 tells the postfix that nothing was recorded (a client, or not in a level).
                __state = -1;
                if (!SemiFunc.IsMasterClientOrSingleplayer() || RunManager.instance == null
                    || RunManager.instance.levelCurrent == null || !SemiFunc.RunIsLevel()) return;
                __state = SemiFunc.StatGetRunCurrency();
                // value is rewritten before the original setter runs, so the game stores the
                // scaled amount.
                value = ScaleExtraction(__state, value, EconomyEvents.PayMult);
            }

            [HarmonyPostfix]
            private static void Postfix(int value, int __state)
            {
                // Counts only increases; value here is the already scaled amount.
                if (__state >= 0 && value > __state && !_rollingBack)
                    _earnedThisAttempt += value - __state;
            }
        }

        // A freshly generated level starts a new attempt.
        [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
        private static class AttemptStart
        {
            [HarmonyPostfix]
            private static void Postfix() => _earnedThisAttempt = 0;
        }
    }
}
