/*
 * Holds only the EmvTradeState enum, with its three states.
 */
namespace SDK_LIB
{
    public class DoEmvApp
    {
        public enum EmvTradeState
        {
            WAITING,
            CANCEL,
            SET
        }
    }
}
