/*
 * Wraps one Downloader object, passes its progress, success and failure events on to the Form1
 * window, and runs downloads one at a time. StartDownloadProcessAsync starts a download when none
 * is current and otherwise queues it. The success handler takes the next queued item, so queued
 * requests run in order. mCurDownloadInfo marks a download in flight and is cleared first in both
 * result handlers. On failure the downloader is torn down and rebuilt and the form restarts
 * downloading, up to maxRetryCount times, after which the error goes to the form.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;

namespace DorriVik
{
  /// <summary>
  /// Progress data that UpdateProgressValue forwards to the form field by field, unchanged.
  /// </summary>
  public class DownloadProgresEventArgs : EventArgs
  {

    public long curValue;
    public long TotalVlue;
    public string Speed;
    public string Url;
  }

  /// <summary>
  /// The config and runtime branches in DwonloadSuccess need result to equal 1.
  /// </summary>
  public class ResultEventArgs : EventArgs
  {
    public string msg;
    public string url;
    public int result;
  }
  public class DownloadInfo
  {
    public string Url;
    public string LocalPath;
    public DownloadInfo(string url, string localPath)
    {
      Url = url;
      LocalPath = localPath;
    }
  }

  class DownloadMgr
  {

    /// <summary>
    /// 引用父窗口
    /// </summary>
    public Form1 form;
    /// <summary>
    /// 异步下载对象
    /// </summary>
    private Downloader asyncDownloader = null;
    /// <summary>
    /// 重下次数
    /// </summary>
    private int retryCount = 0;
    /// <summary>
    /// retryCount goes back to 0 only after the config file downloads successfully, so retries are
    /// counted across files until then.
    /// </summary>
    private int maxRetryCount = 5;

    /// <summary>
    /// Holds requests that arrive while another download is current. It is emptied on every retried
    /// failure, so those requests are dropped.
    /// </summary>
    private Queue<DownloadInfo> mDownloadCache = new Queue<DownloadInfo>();

    /// <summary>
    /// Null means nothing is in flight; StartDownloadProcessAsync checks this to choose between
    /// starting and queuing.
    /// </summary>
    private DownloadInfo mCurDownloadInfo = null;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="f">父窗口</param>
    public DownloadMgr(Form1 f)
    {
      form = f;
      mDownloadCache.Clear();
      CreateAsyncDownloader();
    }
    /// <summary>
    /// 更新进度
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">DownloadProgresEventArgs</param>
    private void UpdateProgressValue(object sender, EventArgs e)
    {

      DownloadProgresEventArgs ex = (DownloadProgresEventArgs)e;
      form.SetDownloadProgress(ex.curValue, ex.TotalVlue, ex.Speed, ex.Url);

    }
    /// <summary>
    /// 下载成功
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">ResultEventArgs</param>
    private void DwonloadSuccess(object sender, EventArgs e)
    {
      mCurDownloadInfo = null;
      ResultEventArgs ex = (ResultEventArgs)e;
      
      // Config success comes first: parse the config, turn on switch 0, reset retries and let the
      // form start the real downloads.
      if (ex.url == ConfigMgr.Instance.GetDownloadConfigFileURL() && ex.result == 1)
      {
        //分析下载配置文件
        ConfigMgr.Instance.ParseDownloadConfig();
        form.SetDownloadSwitch(0, true);
        retryCount = 0;
        
        form.StartDownload();
      }
      //下载中很多文件
      else if (mDownloadCache.Count > 0) 
      {
        ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadSuccess);
        DownloadInfo info = mDownloadCache.Dequeue();
        StartDownloadProcessAsync(info.Url, info.LocalPath);
      }
      //运行.Net 运行库
      else if (ex.url == ConfigMgr.Instance.GetValue("dotNetDownloadUrl") && ex.result == 1)
      {
        LogMgr.Instance.write("安装.Net运行库开始", true, false);
        string savePath = ConfigMgr.Instance.GetDowloadSavePath();
        string dotNetDownloadUrl = ConfigMgr.Instance.GetValue("dotNetDownloadUrl");
        int startIndex = dotNetDownloadUrl.LastIndexOf("/");
        string exeName = dotNetDownloadUrl.Substring(startIndex + 1, dotNetDownloadUrl.Length - startIndex - 1);
        // Blocks this handler until the installer process exits, and only then reports success to
        // the form.
        Process handle = Process.Start(savePath + exeName);
        handle.WaitForExit();
        handle.Close();
        LogMgr.Instance.write("安装.Net运行库结束", true, false);
        ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadDotNetSuccess);
        form.DwonloadSuccess(ex.msg);
      }
      else
      {
        ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadSuccess);
        form.DwonloadSuccess(ex.msg);
      }


    }
    /// <summary>
    /// 下载失败
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">ResultEventArgs</param>
    private void DownloadFauilre(object sender, EventArgs e)
    {
      mCurDownloadInfo = null;
      ResultEventArgs ex = (ResultEventArgs)e;
      // With maxRetryCount 5, failures seen with retryCount 0 to 4 retry, so the sixth failure in
      // a row reaches the else branch.
      if (retryCount < maxRetryCount)
      {
        mDownloadCache.Clear();
        AbortAsyncDownloadProcess();
        LogMgr.Instance.write(ex.msg);
        LogMgr.Instance.write("下载失败，关闭当前下载进程，准备重试！");
        Console.WriteLine(ex.msg);
        Console.WriteLine("下载失败，关闭当前下载进程，准备重试！");
        // Waits 10 seconds on the calling thread before building a new downloader.
        System.Threading.Thread.Sleep(10 * 1000);
        CreateAsyncDownloader();
        retryCount++;

        Console.WriteLine(string.Format("下载失败，开始第{0}次重试！", retryCount));
        LogMgr.Instance.write(string.Format("下载失败，开始第{0}次重试！", retryCount));
        form.StartDownload();
      }
      else
      {
        // Any URL containing "dotNet" is reported with the runtime failure scene id.
        if (ex.url.Contains("dotNet"))
        {
          ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadDotNetFail);
        }
        else
        {
          ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadFail);
        }
        form.DownloadFauilre(ex.msg); //抛出最后下载错误的消息
      }

    }
    /// <summary>
    /// 中断异步进程
    /// </summary>
    public void AbortAsyncDownloadProcess()
    {
      if (asyncDownloader != null)
      {
        // Progress and success handlers are removed before Abort but the failure handler only
        // after it, so a failure raised during Abort still reaches DownloadFauilre.
        asyncDownloader.UpdateProgressValue -= UpdateProgressValue;
        asyncDownloader.downloadSuccess -= DwonloadSuccess;

        asyncDownloader.Abort();

        asyncDownloader.downloadFailure -= DownloadFauilre;
        asyncDownloader = null;
      }

    }
    /// <summary>
    /// 创建异步下载对象
    /// </summary>
    public void CreateAsyncDownloader()
    {
      // Called by the constructor and by the retry path after AbortAsyncDownloadProcess has
      // cleared the old instance.
      this.asyncDownloader = new Downloader();
      asyncDownloader.UpdateProgressValue += UpdateProgressValue;
      asyncDownloader.downloadSuccess += DwonloadSuccess;
      asyncDownloader.downloadFailure += DownloadFauilre;
    }

    /// <summary>
    /// 下载进程
    /// </summary>
    /// <param name="url">资源地址</param>
    /// <param name="adress">保存地址</param>
    public void StartDownloadProcessAsync(string url, string adress)
    {
      DownloadInfo info = new DownloadInfo(url, adress);
      // The start path always posts the runtime-start scene id, whatever the URL.
      if (mCurDownloadInfo == null)
      {
        ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadDotNetStart);
        mCurDownloadInfo = info;
        asyncDownloader.DownloadAsync(url, adress);
      }
      else
      {
        mDownloadCache.Enqueue(info);
      }

    }
    /// <summary>
    /// 下载游戏资源
    /// </summary>
    /// <param name="url"></param>
    /// <param name="adress"></param>
    public void StartDownloadPackageProcessAsync(string url, string adress)
    {
      LogMgr.Instance.write("开始从：" + url + "，下载包体到：" + adress);
      // Unlike StartDownloadProcessAsync, this neither checks nor queues; it overwrites the
      // current info and starts at once.
      this.mCurDownloadInfo = new DownloadInfo(url, adress);
      asyncDownloader.DownloadAsync(url, adress);
    }
    /// <summary>
    /// 使用迅雷下载游戏资源
    /// </summary>
    /// <param name="url"></param>
    /// <param name="savePath"></param>
    public int StartDownloadPackageProcessAsyncByXunLei(string url, string savePath,string fileName, ref IntPtr taskIntPtr, ref XL.DownTaskInfo info)
    {
      LogMgr.Instance.write("开始从：" + url + "，下载包体到：" + savePath);
      // Return codes: 0 started, -1 XL_Init failed, -2 XL_StartTask failed, -3 an exception was
      // thrown. taskIntPtr goes back to the caller through ref.
      int result = 0;
      try
      {
        bool bisSuccess = XL.XL_Init();
        result = bisSuccess ? 0 : -1;
        // 初始化成功
        if (bisSuccess)
        {
          // 创建下载任务
          XL.DownTaskParam param = new XL.DownTaskParam();
          param.szTaskUrl = url;
          param.szFilename = fileName;
          param.szSavePath = savePath;
          taskIntPtr = XL.XL_CreateTask(param);
          // 开始下载
          bool b = XL.XL_StartTask(taskIntPtr);
          result = b ? 0 : -2;

        }
      }
      catch (Exception e)
      {
        LogMgr.Instance.write(e.Message);
        result = -3;
      }
      return result;
    }
    /// <summary>
    /// 下载资源配置文件
    /// </summary>
    /// <param name="url"></param>
    /// <param name="adress"></param>
    public void StartDownloadConfigProcess(string url, string adress)
    {
      // Also skips the queue and replaces the current info before fetching.
      this.mCurDownloadInfo = new DownloadInfo(url, adress);
      asyncDownloader.DownloadFile(url, adress);
    }
    /// <summary>
    /// 当前续传的文件
    /// </summary>
    /// <returns>已经下载了文件的百分比</returns>
    public float GetCountinuePercent()
    {
      // Reads from whichever downloader is current, so after a retry it reflects the new instance.
      return asyncDownloader.continuePercent;
    }

  }
}
