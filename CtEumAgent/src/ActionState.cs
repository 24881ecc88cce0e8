/*
 * Numeric codes that the message form writes into an action's eum_internal_state.
 */
namespace CtEumAgent
{
    using System;

    public class ActionState
    {
        public const Int32 SNOOZED = 2;

        public const Int32 COMPLETED = 5;

        /// <summary>
        /// A protected constructor means only derived classes can instantiate it; callers use the
        /// constants.
        /// </summary>
        protected ActionState() { }

    }
}
