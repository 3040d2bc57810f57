/*
 * Carries a J2534 error code, and optionally the library's last-error text, alongside the usual
 * exception data.
 */
using System;
using System.Text;


namespace J2534_1Tool_0404
{
    class J2534Exception : Exception
    {
        public J2534Err j2534ErrorCode;
        public String lastErrorString = ""; // actual dism and firmware error message

        public J2534Exception() { }
        public J2534Exception(J2534Err code)
        {
            j2534ErrorCode = code;
        }

        public J2534Exception(J2534Err code, System.Text.StringBuilder lastError)
        {
            j2534ErrorCode = code;
            // The text is copied once here, so later changes to the builder do not reach the
            // stored string.
            lastErrorString = lastError.ToString();
        }

        public J2534Exception(String message, J2534Err code) : base(message)
        {
            j2534ErrorCode = code;
        }

        public J2534Exception(String message, Exception inner, J2534Err code) : base(message, inner)
        {
            j2534ErrorCode = code;
        }

        public override string ToString()
        {
            return base.ToString();
        }

        public string SimpleDescription()
        {
            // Joins the name of the method that threw, taken from TargetSite, with the error
            // code's enum name.
            return this.TargetSite.Name + " " + j2534ErrorCode.ToString();
        }
    }
}
