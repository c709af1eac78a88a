/*
 * Groups fixed string codes and integer codes as private static fields, next to the one public,
 * mutable field emvTradeState. That field is process-wide state that DoCvmPin writes and reads
 * between commands.
 */
using System;

namespace RalnoNor
{
    public class Constants
    {
        private static String MKSK = "0002";
        private static String LP = "0007";
        private static String MKSK_PLAIN = "0008";
        private static String MOSAMBEE = "0018";
        private static String SOFTPAY = "0020";
        private static String DUKPT = "0000";

        /// <summary>
        /// Starts as WAITING. DoCvmPin.setCVMTradeState writes it, and EMVCvmSetPin turns it into a
        /// PIN mode byte and then sets it back to WAITING.
        /// </summary>
        public static SDK_LIB.DoEmvApp.EmvTradeState emvTradeState = SDK_LIB.DoEmvApp.EmvTradeState.WAITING;

        private static int BLU_LED = 3;
        private static int RED_LED = 4;
        private static int YLE_LED = 5;
        private static int GRE_LED = 6;

        private static int LED_TEST_START = 160;
        private static int LED_TEST_STOP = 161;

        private static int BUZZER = 7;
        private static int BUZZER_START = 162;
        private static int BUZZER_STOP = 163;


        private static int ICC_TEST = 8;
        private static int NFC_TEST = 10;
        private static int MCR_TEST = 9;
        private static int PSAM = 15;
        private static int PIN_TEST = 16;
        private static int GET_VERSION = 16;

        private static int POS_SELF_TEST = 17;
    }
}
