/*
 * Declares CloudDenied, an exception that carries only a message, and CloudState, a set of
 * settable properties for device, token, club, user and subscription values with no logic.
 */
using System;

namespace ZalmeRia {
 public sealed class CloudDenied:Exception{public CloudDenied(string message):base(message){}}
 public sealed class CloudState {
  public string DeviceId{get;set;}public string Token{get;set;}public string ClubId{get;set;}public string ClubName{get;set;}
  /// <summary>
  /// DateTime properties stay DateTime.MinValue until assigned, and Revoked starts false.
  /// </summary>
  public DateTime OfflineUntil{get;set;}public DateTime MaxSeen{get;set;}public DateTime LastBackup{get;set;}public bool Revoked{get;set;}
  public string UserId{get;set;}public string UserName{get;set;}public string Role{get;set;}public string Email{get;set;}
  public string RefreshToken{get;set;}public DateTime SubscriptionExpires{get;set;}
  public string SubscriptionPlan{get;set;}public string SubscriptionStatus{get;set;}public bool SubscriptionKnown{get;set;}
 }
}
