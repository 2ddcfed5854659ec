/*
 * Keeps one instance running via a named mutex; a later launch broadcasts a registered window
 * message asking the running copy to show itself, then exits. The first instance creates the local
 * data folder and runs the radio form, passing whether "--smoke-test" appears among the arguments.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
namespace SyveBex {
 static class Program {
  internal static readonly string Data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SyveBex");
  internal static readonly int ShowMessage=RegisterWindowMessage("TellaZo.Radio.Show.v1");
  [DllImport("user32.dll")] static extern int RegisterWindowMessage(string name);
  [DllImport("user32.dll")] static extern bool PostMessage(IntPtr target,int message,IntPtr w,IntPtr l);
  [STAThread] static void Main(string[] args){
   // The using block holds the mutex until the form closes.
   bool first; using(Mutex m=new Mutex(true,@"Local\SyveBex.Player.v1",out first)){
    // 0xffff is the Win32 broadcast handle, reaching every top-level window.
    if(!first){PostMessage(new IntPtr(0xffff),ShowMessage,IntPtr.Zero,IntPtr.Zero);return;}
    Directory.CreateDirectory(Data);
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new RadioForm(Array.IndexOf(args,"--smoke-test")>=0));
   }
  }
 }
 public sealed class Preferences{public bool Compact,Pin;public int Left=-1,Top=-1,Width=1000,Height=730;}
}
