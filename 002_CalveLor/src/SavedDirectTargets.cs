/*
 * Keeps a most-recent-first list of nine-digit device ids with display names, stored as one JSON
 * string in the same registry key the credential uses. Remember and Remove each reload the list,
 * edit it and write the whole list back.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace CalveLor {
 internal static class SavedDirectTargets {
  const string RegistryPath="Software\\CalveLor";
  const string ValueName="RecentDirectTargets";
  const int MaximumTargets=20;

  /// <summary>
  /// Unreadable JSON or a registry error gives an empty list. Entries whose Id is not exactly nine
  /// digits are dropped before the first twenty are taken.
  /// </summary>
  public static List<RecentDirectTarget> Load() {try{using(var k=Registry.CurrentUser.OpenSubKey(RegistryPath,false)) {if(k==null) return new List<RecentDirectTarget>();var json=k.GetValue(ValueName) as string;if(string.IsNullOrWhiteSpace(json)) return new List<RecentDirectTarget>();var value=new JavaScriptSerializer().Deserialize<List<RecentDirectTarget>>(json);return (value??new List<RecentDirectTarget>()).Where(item=>item!=null&&item.Id!=null&&item.Id.Length==9&&item.Id.All(char.IsDigit)).Take(MaximumTargets).ToList();}}catch{return new List<RecentDirectTarget>();}}
  /// <summary>
  /// Remembering an id that is already at position five removes that copy and inserts it at the
  /// front, so the count stays the same. Write failures are ignored.
  /// </summary>
  public static void Remember(string deviceId,string deviceName) {if(String.IsNullOrEmpty(deviceId)||deviceId.Length!=9||!deviceId.All(char.IsDigit)) return;var values=Load();values.RemoveAll(item=>item.Id==deviceId);values.Insert(0,new RecentDirectTarget{Id=deviceId,Name=String.IsNullOrWhiteSpace(deviceName)?"이름을 확인하지 못한 PC":deviceName.Trim()});if(values.Count>MaximumTargets) values.RemoveRange(MaximumTargets,values.Count-MaximumTargets);try{var json=new JavaScriptSerializer().Serialize(values);using(var key=Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue(ValueName,json,RegistryValueKind.String);}catch{}}
  public static void Remove(string deviceId) {if(string.IsNullOrWhiteSpace(deviceId)) return;
   // Nothing is written when no entry matched.
   List<RecentDirectTarget> values=Load();int removed=values.RemoveAll(item=>item!=null&&item.Id==deviceId);if(removed==0) return;
   try{string json=new JavaScriptSerializer().Serialize(values);using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue(ValueName,json,RegistryValueKind.String);}catch{}}
 }
}
