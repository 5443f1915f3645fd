/*
 * Keeps one admin login for the current Windows user under a single registry key. Save encrypts
 * the password with DPAPI and writes it beside a normalized username. Load and LoadUsername read
 * these values back, and Clear deletes both.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace CalveLor {
 // Windows DPAPI protects the entered password with a key bound to the current user account.
 internal static class SavedAdminCredential {
  const string RegistryPath="Software\\CalveLor";
  const string ValueName="AdminCredential";
  const string UsernameValueName="LoginUsername";
  /// <summary>
  /// Protect and Unprotect must receive identical entropy bytes, so changing this makes every saved
  /// password fail to decrypt and Load return null.
  /// </summary>
  static readonly byte[] Entropy=Encoding.UTF8.GetBytes("CalveLor-Admin-Credential-v1");

  public static void Save(string password){Save("admin",password);}

  /// <summary>
  /// The username is normalized the same way LoadUsername normalizes it: blank becomes admin, and
  /// anything else is trimmed and lowercased, so " Ops " is stored as "ops".
  /// </summary>
  public static void Save(string username,string password){
   var raw=Encoding.UTF8.GetBytes(password);
   var protectedBytes=ProtectedData.Protect(raw,Entropy,DataProtectionScope.CurrentUser);
   try{
    using(var key=Registry.CurrentUser.CreateSubKey(RegistryPath)){
     key.SetValue(ValueName,protectedBytes,RegistryValueKind.Binary);
     key.SetValue(UsernameValueName,string.IsNullOrWhiteSpace(username)?"admin":username.Trim().ToLowerInvariant(),RegistryValueKind.String);
    }
   }finally{Array.Clear(raw,0,raw.Length);}
  }

  /// <summary>
  /// Any failure returns null rather than throwing, including data written by another Windows
  /// account or a damaged value.
  /// </summary>
  public static string Load(){
   try{
    using(var key=Registry.CurrentUser.OpenSubKey(RegistryPath,false)){
     if(key==null)return null;
     var protectedBytes=key.GetValue(ValueName) as byte[];
     if(protectedBytes==null||protectedBytes.Length==0)return null;
     var raw=ProtectedData.Unprotect(protectedBytes,Entropy,DataProtectionScope.CurrentUser);
     try{return Encoding.UTF8.GetString(raw);}
     finally{Array.Clear(raw,0,raw.Length);}
    }
   }catch{return null;}
  }

  public static string LoadUsername(){
   try{
    using(var key=Registry.CurrentUser.OpenSubKey(RegistryPath,false)){
     var username=key==null?null:key.GetValue(UsernameValueName) as string;
     return string.IsNullOrWhiteSpace(username)?"admin":username.Trim().ToLowerInvariant();
    }
   }catch{return "admin";}
  }

  public static void Clear(){
   try{
    using(var key=Registry.CurrentUser.OpenSubKey(RegistryPath,true)){
     if(key!=null){key.DeleteValue(ValueName,false);key.DeleteValue(UsernameValueName,false);}
    }
   }catch{}
  }
 }
}
