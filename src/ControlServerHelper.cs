/*
 * Sends device registration and event reports as GET requests to a fixed control server, building
 * query strings from DeviceInfoUtil and ConfigMgr. All requests share one lazily created
 * HttpRequest. PostDeviceInit runs synchronously, stores the returned device mark in
 * DeviceInfoUtil and config.txt and sets startTime from the response; PostQQCheck sends that
 * startTime, so reports sent before a successful PostDeviceInit carry start_time=0. The device
 * parameter string is built once and cached, so later reports keep the device mark read at that
 * moment.
 */
using System;
using System.Collections;
using System.Threading;
using PrineNor;

namespace DorriVik
{
	public class ControlServerHelper
    {
		static HttpRequest GetHttpRequest()
        {
			if (mHttpRequest == null) 
            {
				mHttpRequest = new HttpRequest();
			}
			return mHttpRequest;
		}

		static string HttpGetImpl(string url)
        {
			return GetHttpRequest ().HttpGetRequest (url);
		}

        /// <summary>
        /// Endpoint paths are appended directly, so the trailing slash must stay.
        /// </summary>
        private static string mHost = "http://control-server.example:8086/XControl/";
		static HttpRequest mHttpRequest = null;

        /// <summary>
        /// Success needs result 1 and an args object; the response must be a JSON object for either
        /// to be read.
        /// </summary>
        public static bool PostDeviceInit() 
        {
			string url = mHost + "v2/servlet/DeviceInit";
			string param = "init_type=1";
			param += "&os=" + HttpRequest.Escape(DeviceInfoUtil.GetOS());
			param += "&os_ver=" + HttpRequest.Escape(DeviceInfoUtil.GetOSVer());
			param += "&imei=";
			param += "&mac=" + HttpRequest.Escape(DeviceInfoUtil.GetMac());
			param += "&imsi=";
			param += "&brand=" + HttpRequest.Escape(DeviceInfoUtil.GetBrand());
			param += "&mobile=" + HttpRequest.Escape(DeviceInfoUtil.GetModel());
            param += "&app_ver=" + ConfigMgr.Instance.GameVersion;
			param += "&cpu_t=" + HttpRequest.Escape(DeviceInfoUtil.GetCPU());
			param += "&net=1";
			param += "&device_mark=" + HttpRequest.Escape(DeviceInfoUtil.GetDeviceMark());
			param += "&provider=";
			param += "&device_id=";
            param += "&game_mark=zl_plus";
            // Both ram and rom are filled from GetMemory.
            param += "&ram=" + HttpRequest.Escape (DeviceInfoUtil.GetMemory ());
            param += "&rom=" + HttpRequest.Escape (DeviceInfoUtil.GetMemory ());
			if (ConfigMgr.Instance.NeedDownloadDotNet == true) 
            {
				param += "&dotnet=1";
			} 
            else 
            {
				param += "&dotnet=0"; 
			}
			url = string.Format("{0}?{1}", url, param);
			string jsonStr = HttpGetImpl(url);
			// If the response is not a JSON object, result stays 0 and the raw response is logged
			// as the failure message.
			int result = 0;
			Hashtable jsonHash = MiniJSON.JsonDecode(jsonStr) as Hashtable;
			if (jsonHash != null) {
				result = Convert.ToInt32 (jsonHash ["result"]);
			}

			bool success = false;
			string errorMsg = "";
			if (jsonHash != null) {
				Hashtable args = jsonHash ["args"] as Hashtable;
				if (result == 1) {
					if (args != null) {
						// A missing device_mark makes ToString on null throw.
						string tmpId = args["device_mark"].ToString();
						DeviceInfoUtil.SetDeviceMark(tmpId);
						ConfigMgr.Instance.SaveGameConfig("DeviceMark", tmpId);
						success = true;
					}
				} else {
					if (args != null) {
						errorMsg = args ["error_msg"].ToString ();
					}
				}
			}

			if (jsonHash != null) {
				// Integer division by 1000, e.g. ts 5999 gives 5; a missing ts converts to 0.
				startTime = Convert.ToInt64 (jsonHash ["ts"]) / 1000;
			}

			if (success) {
				LogMgr.Instance.write ("DeviceInit success");
			} else {
                string logMessage = "";
                if (string.IsNullOrEmpty(errorMsg))
                {
                    logMessage = jsonStr;
                }
                else
                {
                    logMessage = errorMsg;
                }
				LogMgr.Instance.write ("DeviceInit failed, message:" + logMessage);
			}
			return success;
		}

		public static void PostQQCheck(CSQQCheckSceneId sceneId, int? timeCost = null) 
        {
            // 获取scene的文本
            System.ComponentModel.DescriptionAttribute[] des = (System.ComponentModel.DescriptionAttribute[])sceneId
                .GetType().GetField(sceneId.ToString())
                 .GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            // Uses the enum member's Description text when present, otherwise its name.
            string scene = des.Length > 0 ? des[0].Description : sceneId.ToString();

            string url = mHost + "v1/qqCheck";
            if (timeCost == null)
            {
                timeCost = 0;
            }
            LogMgr.Instance.write(string.Format("上报打点类型：{0}, 附加参数：{1}, 启动时间戳：{2}", scene, timeCost, startTime));
            // 组装产品线参数
             int productLine= (ConfigMgr.Instance.platform == "wan" ? 2 : 1);
             // Reuses the cached device parameters, so changes to device info after the first call
             // are not sent.
             url = string.Format("{0}?{1}&scene={2}&times={3}&start_time={4}&clientType={5}", url, GetQQCheckParamString(), scene, timeCost, startTime,productLine);
            LogMgr.Instance.write("发送的地址是："+url);
            // Only the DownloaderStart report carries the dotnet flag.
            if (sceneId==CSQQCheckSceneId.DownloaderStart)
            {
                if (ConfigMgr.Instance.NeedDownloadDotNet==true)
                {
                    url += "&dotnet=1";
                }else
                {
                    url += "&dotnet=0";
                }
            }
			// The response is ignored; a new Thread is a foreground thread by default, so it can
			// keep the process alive until the request ends.
			Thread httpThread = new Thread (() => {
				HttpGetImpl (url);
			});
			httpThread.Start (); 
		}

        private static string mQQCheckParamString = "";
        static long startTime = 0;
        private static string GetQQCheckParamString()
        {
			// Returns the cached string once it has been built; an empty string means not yet
			// built.
			if (!string.IsNullOrEmpty (mQQCheckParamString)) {
				return mQQCheckParamString;
			}

             int productLine= (ConfigMgr.Instance.platform == "wan" ? 2 : 1);
            string param = "provider=" + "eagle_767" + "_" + "303120382";
			param += "&os=" + HttpRequest.Escape(DeviceInfoUtil.GetOS());
			param += "&osVer=" + HttpRequest.Escape(DeviceInfoUtil.GetOSVer());
			param += "&brand=" + HttpRequest.Escape(DeviceInfoUtil.GetBrand());
			// The device mark is added without escaping, unlike most other values.
			param += "&did=" + DeviceInfoUtil.GetDeviceMark();
			param += "&mac=" + HttpRequest.Escape(DeviceInfoUtil.GetMac());
			param += "&app_version=" + ConfigMgr.Instance.GameVersion;
			param += "&factory=" + productLine;
			param += "&cpu=" + HttpRequest.Escape(DeviceInfoUtil.GetCPU());
			param += "&memory=" + HttpRequest.Escape(DeviceInfoUtil.GetMemory());
			param += "&graph=" + HttpRequest.Escape(DeviceInfoUtil.GetGraph());
            param += "&board=" + HttpRequest.Escape(DeviceInfoUtil.GetBoard());
			param += "&tz=" + HttpRequest.Escape(DeviceInfoUtil.GetTz());
			param += "&lang=" + HttpRequest.Escape(DeviceInfoUtil.GetLang());
			param += "&width=" + DeviceInfoUtil.GetWidth();
			param += "&height=" + DeviceInfoUtil.GetHeight();
			return mQQCheckParamString = param;
		}
	}
}
