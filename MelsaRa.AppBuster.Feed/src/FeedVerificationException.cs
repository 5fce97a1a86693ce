/*
 * Carries a FeedVerificationError beside the message, so callers can tell why a feed was rejected
 * without parsing the text.
 */
using System;

namespace MelsaRa.AppBuster.Feed;

/// <summary>
/// Die Prüfung hat die Sendung abgelehnt.
/// </summary>
public sealed class FeedVerificationException : Exception
{
   public FeedVerificationError Error { get; }

   public FeedVerificationException(FeedVerificationError error, string message, Exception inner = null)
      : base(message, inner)
   {
      Error = error;
   }
}
