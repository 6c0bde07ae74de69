/*
 * Wraps the kind of output an event drives; the constructor sets the type once.
 */
namespace YearlyTimerSetup
{
    public class OutputFunction
    {
        public enum OutputFunctionType
        {
            /// <summary>
            /// Explicit values fix each type's number, with None as 0.
            /// </summary>
            None = 0, PreBell = 1, Bell = 2, Relay = 3, Music = 4
        }
        
        public OutputFunctionType FunctionType {get;set;}
        
        public OutputFunction(OutputFunctionType functionType)
        {
            FunctionType = functionType;
        }
    }
}
