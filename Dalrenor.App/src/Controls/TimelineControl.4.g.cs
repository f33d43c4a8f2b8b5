// The XAML compiler's x:Bind output for TimelineControl.xaml, kept from a Windows build. The real build
// makes it again, so it stays out of the build (group "generated" in Dalrenor.App.csproj).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl : UserControl
{
    private partial class TimelineControl_obj1_Bindings
    {
        private void Update_AddVideoTrackBtn(global::Microsoft.UI.Xaml.Controls.Button obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_AddVideoTrackBtn(obj);
            if (obj != null)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_AddVideoTrackBtn_Foreground(obj.Foreground, phase);
                }
            }
        }
        private void Update_AddVideoTrackBtn_Foreground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Dalrenor_App_Controls_Shared_FluentIcon_Fill(this.obj30, obj, null);
            }
        }
        private void Update_ZoomInBtn(global::Microsoft.UI.Xaml.Controls.Button obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_ZoomInBtn(obj);
            if (obj != null)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_ZoomInBtn_Foreground(obj.Foreground, phase);
                }
            }
        }
        private void Update_ZoomInBtn_Foreground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Dalrenor_App_Controls_Shared_FluentIcon_Fill(this.obj42, obj, null);
            }
        }
        private void Update_ZoomOutBtn(global::Microsoft.UI.Xaml.Controls.Button obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_ZoomOutBtn(obj);
            if (obj != null)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_ZoomOutBtn_Foreground(obj.Foreground, phase);
                }
            }
        }
        private void Update_ZoomOutBtn_Foreground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Dalrenor_App_Controls_Shared_FluentIcon_Fill(this.obj43, obj, null);
            }
        }
        private void Update_Dalrenor_App_Controls_Shared_Icons_Subtract(global::Dalrenor.App.Controls.Shared.IconDefinition obj, int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Dalrenor_App_Controls_Shared_FluentIcon_Icon(this.obj43, obj, null);
            }
        }
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private class TimelineControl_obj1_BindingsTracking
        {
            global::System.WeakReference<TimelineControl_obj1_Bindings> weakRefToBindingObj; 

            public TimelineControl_obj1_BindingsTracking(TimelineControl_obj1_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<TimelineControl_obj1_Bindings>(obj);
            }

            public TimelineControl_obj1_Bindings TryGetBindingObject()
            {
                TimelineControl_obj1_Bindings bindingObject = null;
                if (weakRefToBindingObj != null)
                {
                    weakRefToBindingObj.TryGetTarget(out bindingObject);
                    if (bindingObject == null)
                    {
                        weakRefToBindingObj = null;
                        ReleaseAllListeners();
                    }
                }
                return bindingObject;
            }

            public void ReleaseAllListeners()
            {
                UpdateChildListeners_AddAudioTrackBtn(null);
                UpdateChildListeners_AddVideoTrackBtn(null);
                UpdateChildListeners_ZoomInBtn(null);
                UpdateChildListeners_ZoomOutBtn(null);
            }

            public void DependencyPropertyChanged_AddAudioTrackBtn_Foreground(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
            {
                TimelineControl_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    global::Microsoft.UI.Xaml.Controls.Button obj = sender as global::Microsoft.UI.Xaml.Controls.Button;
                    if (obj != null)
                    {
                        bindings.Update_AddAudioTrackBtn_Foreground(obj.Foreground, DATA_CHANGED);
                    }
                }
            }
            global::Microsoft.UI.Xaml.Controls.Button cache_AddAudioTrackBtn = null;
            long tokenDPC_AddAudioTrackBtn_Foreground;
            public void UpdateChildListeners_AddAudioTrackBtn(global::Microsoft.UI.Xaml.Controls.Button obj)
            {
                if (obj != cache_AddAudioTrackBtn)
                {
                    if (cache_AddAudioTrackBtn != null)
                    {
                        ((global::Microsoft.UI.Xaml.DependencyObject) cache_AddAudioTrackBtn).UnregisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, tokenDPC_AddAudioTrackBtn_Foreground);
                        cache_AddAudioTrackBtn = null;
                    }
                    if (obj != null)
                    {
                        cache_AddAudioTrackBtn = obj;
                        tokenDPC_AddAudioTrackBtn_Foreground = ((global::Microsoft.UI.Xaml.DependencyObject) obj).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, DependencyPropertyChanged_AddAudioTrackBtn_Foreground);
                    }
                }
            }

            public void DependencyPropertyChanged_AddVideoTrackBtn_Foreground(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
            {
                TimelineControl_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    global::Microsoft.UI.Xaml.Controls.Button obj = sender as global::Microsoft.UI.Xaml.Controls.Button;
                    if (obj != null)
                    {
                        bindings.Update_AddVideoTrackBtn_Foreground(obj.Foreground, DATA_CHANGED);
                    }
                }
            }
            global::Microsoft.UI.Xaml.Controls.Button cache_AddVideoTrackBtn = null;
            long tokenDPC_AddVideoTrackBtn_Foreground;
            public void UpdateChildListeners_AddVideoTrackBtn(global::Microsoft.UI.Xaml.Controls.Button obj)
            {
                if (obj != cache_AddVideoTrackBtn)
                {
                    if (cache_AddVideoTrackBtn != null)
                    {
                        ((global::Microsoft.UI.Xaml.DependencyObject) cache_AddVideoTrackBtn).UnregisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, tokenDPC_AddVideoTrackBtn_Foreground);
                        cache_AddVideoTrackBtn = null;
                    }
                    if (obj != null)
                    {
                        cache_AddVideoTrackBtn = obj;
                        tokenDPC_AddVideoTrackBtn_Foreground = ((global::Microsoft.UI.Xaml.DependencyObject) obj).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, DependencyPropertyChanged_AddVideoTrackBtn_Foreground);
                    }
                }
            }

            public void DependencyPropertyChanged_ZoomInBtn_Foreground(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
            {
                TimelineControl_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    global::Microsoft.UI.Xaml.Controls.Button obj = sender as global::Microsoft.UI.Xaml.Controls.Button;
                    if (obj != null)
                    {
                        bindings.Update_ZoomInBtn_Foreground(obj.Foreground, DATA_CHANGED);
                    }
                }
            }
            global::Microsoft.UI.Xaml.Controls.Button cache_ZoomInBtn = null;
            long tokenDPC_ZoomInBtn_Foreground;
            public void UpdateChildListeners_ZoomInBtn(global::Microsoft.UI.Xaml.Controls.Button obj)
            {
                if (obj != cache_ZoomInBtn)
                {
                    if (cache_ZoomInBtn != null)
                    {
                        ((global::Microsoft.UI.Xaml.DependencyObject) cache_ZoomInBtn).UnregisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, tokenDPC_ZoomInBtn_Foreground);
                        cache_ZoomInBtn = null;
                    }
                    if (obj != null)
                    {
                        cache_ZoomInBtn = obj;
                        tokenDPC_ZoomInBtn_Foreground = ((global::Microsoft.UI.Xaml.DependencyObject) obj).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, DependencyPropertyChanged_ZoomInBtn_Foreground);
                    }
                }
            }

            public void DependencyPropertyChanged_ZoomOutBtn_Foreground(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
            {
                TimelineControl_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    global::Microsoft.UI.Xaml.Controls.Button obj = sender as global::Microsoft.UI.Xaml.Controls.Button;
                    if (obj != null)
                    {
                        bindings.Update_ZoomOutBtn_Foreground(obj.Foreground, DATA_CHANGED);
                    }
                }
            }
            global::Microsoft.UI.Xaml.Controls.Button cache_ZoomOutBtn = null;
            long tokenDPC_ZoomOutBtn_Foreground;
            public void UpdateChildListeners_ZoomOutBtn(global::Microsoft.UI.Xaml.Controls.Button obj)
            {
                if (obj != cache_ZoomOutBtn)
                {
                    if (cache_ZoomOutBtn != null)
                    {
                        ((global::Microsoft.UI.Xaml.DependencyObject) cache_ZoomOutBtn).UnregisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, tokenDPC_ZoomOutBtn_Foreground);
                        cache_ZoomOutBtn = null;
                    }
                    if (obj != null)
                    {
                        cache_ZoomOutBtn = obj;
                        tokenDPC_ZoomOutBtn_Foreground = ((global::Microsoft.UI.Xaml.DependencyObject) obj).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, DependencyPropertyChanged_ZoomOutBtn_Foreground);
                    }
                }
            }
        }
    }
}
