/*
 * Tracks whether the current press of the secondary skill button has been claimed.
 * SecondaryConsumed reports true only while that press is still held, and FixedUpdate clears the
 * claim on release so the next press starts fresh.
 */
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Components
{
    public class SilverPrimaryInput : MonoBehaviour
    {
        private InputBankTest inputBank;
        private bool secondaryConsumed;

        private void Awake()
        {
            inputBank = GetComponent<InputBankTest>();
        }

        public bool SecondaryConsumed => secondaryConsumed && inputBank && inputBank.skill2.down;

        public void ConsumeSecondary() => secondaryConsumed = true;

        private void FixedUpdate()
        {
            if (!inputBank || !inputBank.skill2.down) secondaryConsumed = false;
        }
    }
}
