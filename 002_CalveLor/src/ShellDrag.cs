/*
 * Resolves a screen point to shell content on a dedicated STA thread. ProbeAsync starts that
 * thread and returns a task. Probe first checks that the top-level window under the point is the
 * desktop or an explorer window. It then walks UI Automation ancestors to find the hovered item
 * and its list view, and maps them to file-system paths through Shell.Application COM objects,
 * releasing each one in finally blocks. When source is true the result lists selected entries that
 * include the hovered one; otherwise it carries one existing target directory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using File = System.IO.File;
namespace CalveLor {
internal static class ShellDrag {
    internal const byte Query = 31;
    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(System.Drawing.Point point);
    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd,uint flags);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd,System.Text.StringBuilder name,int count);
    [DllImport("user32.dll")]
    private static extern bool IsChild(IntPtr parent,IntPtr child);
    /// <summary>
    /// The returned task never faults: any exception from Probe becomes a result whose Error holds
    /// the message, and continuations run asynchronously so awaiting callers do not resume on the
    /// probe thread.
    /// </summary>
    internal static Task<RemoteDirectoryResult> ProbeAsync(
        System.Drawing.Point point,bool source) {
      var done=new TaskCompletionSource<RemoteDirectoryResult>(
          TaskCreationOptions.RunContinuationsAsynchronously);
      var thread=new Thread(() => {
        try { done.TrySetResult(Probe(point,source)); }
        catch(Exception exc) {
          done.TrySetResult(new RemoteDirectoryResult{Error=exc.Message});
        }
      });
      thread.IsBackground=true;
      // UI Automation and the shell COM objects are used from this thread, so the apartment must
      // be set before Start; as a background thread it will not keep the process alive.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      return done.Task;
    }
    private static string Class(IntPtr window) {
      var name=new System.Text.StringBuilder(128);
      GetClassName(window,name,name.Capacity);
      return name.ToString();
    }
    private static RemoteDirectoryResult Probe(
        System.Drawing.Point point,bool source) {
      var result=new RemoteDirectoryResult();
      var window=WindowFromPoint(point);
      var top=GetAncestor(window,2);
      var topClass=Class(top);
      // Only the two desktop classes and the two explorer window classes continue; any other
      // window yields an empty result.
      var desktop=topClass=="Progman"||topClass=="WorkerW";
      if(!desktop&&topClass!="CabinetWClass"&&topClass!="ExploreWClass")
        return result;
      var element=System.Windows.Automation.AutomationElement.FromPoint(
          new System.Windows.Point(point.X,point.Y));
      System.Windows.Automation.AutomationElement item=null;
      System.Windows.Automation.AutomationElement view=null;
      var walker=System.Windows.Automation.TreeWalker.ControlViewWalker;
      // The item variable is overwritten on each list or data item met on the way up, and the walk
      // stops at the first list or grid, or at a window, tree or header, so points over a tree or
      // header find no view.
      for(var current=element;current!=null;current=walker.GetParent(current)) {
        var type=current.Current.ControlType;
        if(type==System.Windows.Automation.ControlType.ListItem||
            type==System.Windows.Automation.ControlType.DataItem) item=current;
        if(type==System.Windows.Automation.ControlType.List||
            type==System.Windows.Automation.ControlType.DataGrid) {
          var id=current.Current.AutomationId;
          var className=current.Current.ClassName;
          // On the desktop an AutomationId of "1" also qualifies; a list that matches none of
          // these still ends the walk but leaves view null.
          if(id=="ItemsView"||className=="UIItemsView"||
              className=="SysListView32"||(desktop&&id=="1"))
            view=current;
          break;
        }
        if(type==System.Windows.Automation.ControlType.Window||
            type==System.Windows.Automation.ControlType.Tree||
            type==System.Windows.Automation.ControlType.Header) break;
      }
      // Dragging out needs a hovered item, while dropping in can target the view's own folder.
      if(view==null||(source&&item==null)) return result;
      dynamic shell=Activator.CreateInstance(
          Type.GetTypeFromProgID("Shell.Application",true));
      dynamic folder=null,folderView=null,windows=null;
      try {
        if(desktop) {
          folder=shell.NameSpace(0);
        } else {
          windows=shell.Windows();
          var matches=0;
          // Only shell windows whose HWND is the top-level window count. A candidate is skipped
          // when it exposes a service window that is neither the top window, the hit window, nor a
          // parent of the hit window.
          for(var i=0;i<windows.Count;i++) {
            var candidate=windows.Item(i);
            try {
              var candidateHwnd=new IntPtr((long)candidate.HWND);
              if(candidateHwnd!=top) continue;
              var service=new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
              var windowIid=typeof(IOleWindow).GUID;
              IOleWindow windowService;
              IntPtr serviceWindow;
              if((((IServiceProvider)candidate).QueryService(
                  ref service,ref windowIid,out windowService)==0&&
                  windowService.GetWindow(out serviceWindow)==0&&
                  serviceWindow!=IntPtr.Zero&&serviceWindow!=top&&
                  serviceWindow!=window&&!IsChild(serviceWindow,window)))
                continue;
              // A view and folder from an earlier match are released before being replaced.
              Release(folder); Release(folderView); folder=null; folderView=null;
              folderView=candidate.Document;
              folder=folderView.Folder;
              matches++;
            } catch(System.Runtime.InteropServices.COMException) {} finally {
              Release(candidate);
            }
          }
          // Zero or several matching views leave the folder ambiguous, so nothing is returned.
          if(matches!=1) return result;
        }
        var directory=!desktop
            ?(string)folder.Self.Path
            :Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var itemPath=item==null?null
            :(string)ItemPath(folder,item.Current.Name);
        if(!source) {
          // A hovered item never falls back to the folder: hovering a file in a folder gives no
          // path, because the file's path fails Directory.Exists.
          var directoryPath=item==null?directory:itemPath;
          if(directoryPath!=null&&Directory.Exists(directoryPath)) {
            TransferTree.CheckLinks(directoryPath);
            result.Path=directoryPath;
          }
          return result;
        }
        if(itemPath==null) return result;
        var paths=new List<string>();
        // Explorer windows supply their selection through the folder view, but the desktop has
        // none, so its selection comes from the UI Automation selection pattern, with names mapped
        // back through ItemPath.
        if(folderView!=null) {
          var collection=folderView.SelectedItems();
          foreach(dynamic itemObject in (System.Collections.IEnumerable)collection)
            paths.Add((string)itemObject.Path);
          Release(collection);
        } else {
          object pattern;
          if(view.TryGetCurrentPattern(
              System.Windows.Automation.SelectionPattern.Pattern,out pattern))
            foreach(System.Windows.Automation.AutomationElement selected in
                ((System.Windows.Automation.SelectionPattern)pattern).Current
                .GetSelection())
              paths.Add(ItemPath(folder,selected.Current.Name));
        }
        // If the selection does not contain the hovered item, compared case-insensitively, only
        // the hovered item is dragged.
        if(!paths.Contains(itemPath,StringComparer.OrdinalIgnoreCase))
          paths=new List<string>{itemPath};
        // One unresolved or missing path drops the whole result instead of sending a partial set.
        if(paths.Any(p=>string.IsNullOrEmpty(p)||(!File.Exists(p)&&
            !Directory.Exists(p)))) return result;
        foreach(var path in paths)result.Entries.Add(new RemoteFileEntry{
            Name=Path.GetFileName(path),FullPath=path,
            IsDirectory=Directory.Exists(path)});
        return result;
      } finally {
        Release(folder);
        Release(folderView);
        Release(windows);
        Release(shell);
      }
    }
    private static void Release(object obj) {
      if(obj!=null&&Marshal.IsComObject(obj))
        Marshal.ReleaseComObject(obj);
    }
    /// <summary>
    /// Returns null for a blank name, when no file-system item has that display name, or when two
    /// items share it, since the name alone cannot choose between them.
    /// </summary>
    private static string ItemPath(object folder,string display) {
      if(string.IsNullOrWhiteSpace(display))return null;
      string found=null;
      foreach(dynamic item in (System.Collections.IEnumerable)((dynamic)folder)
          .Items()) {
        try {
          if(!(bool)item.IsFileSystem)
            continue;
          if(!string.Equals(display,(string)item.Name,
              StringComparison.OrdinalIgnoreCase)) continue;
          if(found!=null)return null;
          found=(string)item.Path;
        } finally {
          Release(item);
        }
      }
      return found;
    }
    [Guid("00000114-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    interface IOleWindow {
      /// <summary>
      /// PreserveSig hands the HRESULT back instead of throwing, which lets the matching loop test
      /// it against zero.
      /// </summary>
      [PreserveSig]int GetWindow(out IntPtr window);
      [PreserveSig]int ContextSensitiveHelp(bool enter);
    }
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    interface IServiceProvider {
      [PreserveSig]int QueryService(ref Guid service,ref Guid iid,
          [MarshalAs(UnmanagedType.Interface)]out IOleWindow window);
    }
}
}
