/*
 * Keeps one DispEngineConfig per key in a shared concurrent dictionary. Call replaces a config's
 * displayee and UpdateFrame re-sends it unchanged, and both hand the config to the
 * UpdateByDispEngineConfigFunc callback. Call also packs several displayees into one DispList.
 * ClearCache drops every config, so the next Call for a key builds a new one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Hi.Disp
{
    public static class DispFrameUtil
    {
        public static ConcurrentDictionary<object,DispEngineConfig> KeyToDispEngineConfigDictionary {get;}=new ConcurrentDictionary<object,DispEngineConfig>();

        public static Action<string,DispEngineConfig> UpdateByDispEngineConfigFunc {get;set;}

        public static void UpdateFrame(string key)
        {
            // An unknown key or an unset callback makes this a no-op.
            if(DispFrameUtil.KeyToDispEngineConfigDictionary.TryGetValue(key,out var config))
            {
                DispFrameUtil.UpdateByDispEngineConfigFunc?.Invoke(key,config);
            }
        }
        public static DispEngineConfig Call(string key,params IDisplayee[] displayees)
        {
            IDisplayee currentDisplayee;
            // No displayees gives null and one is used as is, even if it is null. Several are
            // wrapped in a DispList without their nulls, so (a, null, b) becomes a list of a and
            // b.
            switch(displayees.Length)
            {
                case 0:
                    currentDisplayee=null;
                    break;
                case 1:
                    currentDisplayee=displayees[0];
                    break;
                default:
                    currentDisplayee=new DispList(displayees.Where(a=>a!=null).ToArray());
                    break;
            }

            DispEngineConfig dispEngineConfig;
            if(DispFrameUtil.KeyToDispEngineConfigDictionary.TryGetValue(key,out dispEngineConfig))
            {
                dispEngineConfig.Displayee=currentDisplayee;
            }
            else
            {
                // A config stored meanwhile by another call wins, and takes this displayee.
                dispEngineConfig=DispFrameUtil.KeyToDispEngineConfigDictionary.GetOrAdd(key,new DispEngineConfig(currentDisplayee));
                dispEngineConfig.Displayee=currentDisplayee;
            }

            DispFrameUtil.UpdateByDispEngineConfigFunc?.Invoke(key,dispEngineConfig);

            return dispEngineConfig;
        }

        public static void ClearCache()
        {
            DispFrameUtil.KeyToDispEngineConfigDictionary.Clear();
        }
    }
}
