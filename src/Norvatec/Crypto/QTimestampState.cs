namespace Norvatec.Crypto
{
   /// <summary>
   /// State of the timestamp on a signature; NotTimeStamped is the default of a signature
   /// without one.
   /// </summary>
   public enum QTimestampState
   {
      NotTimeStamped = 0,
      Success,
      Fail
   }
}
