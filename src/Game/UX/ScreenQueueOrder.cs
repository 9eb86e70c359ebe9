/*
 * Screen kinds in queue order, numbered from 0 in declaration order, with NOT_QUEUEABLE last.
 * Inserting or reordering members changes the numeric value of every later member.
 */
namespace Princess.Game.UX
{
    public enum ScreenQueueOrder
    {
        HUD_BUTTON_SCREEN,
        LEVEL_UP_SCREEN,
        TUTORIAL_SCREEN,
        SPEEDUP_SCREEN,
        MARKETPLACE_SCREEN,
        NOT_ENOUGH_SCREEN,
        QUEST_COMPLETE_SCREEN,
        CONVERSATION_SCREEN,
        QUEST_OBJECTIVE_SCREEN,
        DAILY_CHALLENGES_SCREEN,
        CHARACTER_UNLOCK_SCREEN,
        CHARACTER_TASK_SCREEN,
        DOOBER_SCREEN,
        TRANSACTION_SCREEN,
        VIDEO_AD_SCREEN,
        EVENT_SCREEN,
        SALES_SCREEN,
        RATE_APP_SCREEN,
        WELCOME_PACKAGE_SCREEN,
        NOT_QUEUEABLE
    }
}
