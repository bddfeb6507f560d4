/*
 * Wraps a native graph builder allocated in unmanaged memory and bound to a devices manager's
 * native object. A caller sets the profile, devices and effect engine, calls BuildGraph, and then
 * runs, pauses or stops the graph. Negative native results become exceptions. graphState changes
 * only after BuildGraph is entered or after a successful run, pause or stop, and the Is*
 * properties read it instead of asking the native graph. The capture graph calls leave graphState
 * untouched.
 */
using System;
using System.Runtime.InteropServices;

namespace MediaCoreNET
{
    public class GraphBuilderNET
    {
        unsafe private GraphBuilder* m_pGraphBuilder;
        private FXCoreNET.FXEngine mEngine;
        /// <summary>
        /// The state of the last successful graph transition, as the managed side records it.
        /// </summary>
        protected GraphState graphState;

        public bool IsRunning
        {
            get
            {
                return graphState == GraphState.Running;
            }
        }

        public bool IsStopped
        {
            get
            {
                return graphState == GraphState.Stopped;
            }
        }

        public bool IsPaused
        {
            get
            {
                return graphState == GraphState.Paused;
            }
        }

        unsafe public GraphBuilderNET(DevicesManagerNET devicesManager)
        {
            // The raw memory must be constructed in place before use. The devices manager passes
            // only its raw pointer, and nothing here keeps that manager object alive.
            m_pGraphBuilder = (GraphBuilder*)Marshal.AllocHGlobal(sizeof(GraphBuilder));
            m_pGraphBuilder->ctor(devicesManager._GetInternalObject());
        }

        unsafe public void SetProfileFile(string fileName)
        {
            fixed (char* pFile = fileName)
            {
                m_pGraphBuilder->SetProfileFile(pFile);
            }
        }

        unsafe public void SetVideoDevice(string name)
        {
            int hRes;
            fixed (char* pName = name)
            {
                // The result is taken inside fixed and checked after it, so the string is unpinned
                // before any throw.
                hRes = m_pGraphBuilder->SetVideoDevice(pName);
            }
            if (hRes < 0)
            {
                throw new Exception("Failed to set video device " + name);
            }
        }

        unsafe public void SetAudioDevice(string name)
        {
            int hRes;
            fixed (char* pName = name)
            {
                hRes = m_pGraphBuilder->SetAudioDevice(pName);
            }
            if (hRes < 0)
            {
                throw new Exception("Failed to set audio device " + name);
            }
        }

        unsafe public void SetEffectEngine(FXCoreNET.FXEngine engine)
        {
            // The managed reference lets BuildGraph pass the output size on, and it keeps the
            // engine object reachable while native code holds its pointer.
            mEngine = engine;
            m_pGraphBuilder->SetEffectEngine(engine._getInternalObject());
        }

        unsafe public void BuildGraph(int width, int height)
        {
            // The state is set before the native build, so it reads Stopped even if the build then
            // throws.
            graphState = GraphState.Stopped;
            int hRes = m_pGraphBuilder->BuildGraph(width, height);
            if (hRes < 0)
            {
                throw new Exception("Failed to build graph " + hRes);
            }
            if (mEngine != null)
            {
                // The engine gets the size read back from the built graph, not the width and
                // height that were requested.
                mEngine.SetSourceSize(m_pGraphBuilder->GetOutputWidth(), m_pGraphBuilder->GetOutputHeight());
            }
        }
        
        unsafe public void BuildCaptureGraphVirtualCam(int width, int height, string outputFile)
        {
            int hRes;
            fixed (char* pFile = outputFile)
            {
                hRes = m_pGraphBuilder->BuildCaptureGraphVirtualCam(width, height, pFile);
            }
            if (hRes < 0)
            {
                throw new Exception("Failed to build capture graph " + hRes);
            }
        }

        unsafe public void BuildAudioGraph()
        {
            int hRes = m_pGraphBuilder->BuildAudioGraph();
            if (hRes < 0)
            {
                throw new Exception("Failed to build audio graph " + hRes);
            }
        }
        
        unsafe public void PauseGraph(bool bWait)
        {
            int hRes = m_pGraphBuilder->PauseGraph(bWait);
            if (hRes < 0)
            {
                throw new Exception("Failed to pause graph " + hRes);
            }
            // Reached only after success, so a failed pause keeps the previous state.
            graphState = GraphState.Paused;
        }
        
        unsafe public void StopGraph()
        {
            int hRes = m_pGraphBuilder->StopGraph();
            if (hRes < 0)
            {
                throw new Exception("Failed to stop graph " + hRes);
            }
            graphState = GraphState.Stopped;
        }
        
        unsafe public void DestroyGraph()
        {
            // The native result is ignored here, and graphState keeps its last value.
            m_pGraphBuilder->DestroyGraph();
        }
        
        unsafe public void RunGraph()
        {
            int hRes = m_pGraphBuilder->RunGraph();
            if (hRes < 0)
            {
                throw new Exception("Failed to run graph " + hRes);
            }
            graphState = GraphState.Running;
        }
        
        unsafe public void EnableVideoRenderer(bool enable)
        {
            m_pGraphBuilder->EnableVideoRenderer(enable);
        }
        
        unsafe public int GetSoundLevel()
        {
            // The level comes straight from native code with no scaling.
            return m_pGraphBuilder->GetSoundLevel();
        }
        
        unsafe public void ShowVideoPropPage()
        {
            int hRes = m_pGraphBuilder->ShowPropertyPage(PropPages.Video, IntPtr.Zero);
            if (hRes < 0)
            {
                throw new Exception("Failed to show video proppage! " + hRes);
            }
        }
        
        unsafe public void RunCaptureGraph()
        {
            int hRes = m_pGraphBuilder->RunCaptureGraph();
            if (hRes < 0)
            {
                throw new Exception("Failed to run graph " + hRes);
            }
        }
        
        unsafe public void StopCaptureGraph()
        {
            int hRes = m_pGraphBuilder->StopCaptureGraph();
            if (hRes < 0)
            {
                throw new Exception("Failed to stop graph " + hRes);
            }
        }
        
        unsafe public void SelfDiagnose()
        {
            if (m_pGraphBuilder->SelfDiagnose() < 0)
            {
                // SystemDirectory is the Windows system folder, so the message names the full
                // expected path of qasf.dll.
                throw new Exception("ASF Writer not found. File " + System.Environment.SystemDirectory + "\\" + "qasf.dll might be missing or corrupted.");
            }
        }
    }
}
