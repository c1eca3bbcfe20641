/*
 * Turns a nonzero return code from a native ACM call into an exception that carries the call's
 * name and the code as an ACMErrorEnum value.
 */
using System;

namespace AudioCodecManager
{
    public class ACMErrorException : Exception
    {
        

        public static void ThrowIfError(String msg, int errorCode)
        {
            if (errorCode != 0)
            {
                throw new ACMErrorException(msg, errorCode);
            }
        }

        public ACM_Native.ACMErrorEnum Error = ACM_Native.ACMErrorEnum.NOERROR;
        public String Message = "";
        public ACMErrorException(String msg, int errorCode)
        {
            Message = msg;
            Error = (ACM_Native.ACMErrorEnum)errorCode;
        }

        public override string ToString()
        {
            // A code with no named enum member prints as its number.
            return Message + ": " + Error.ToString();
        }
    }
}
