/*
 * Records whatever the default playback device is playing, using WASAPI loopback capture, and can
 * turn a WAV into an encoded file through a Media Foundation sink writer. StartCapture opens the
 * device and starts a background thread. That thread converts every packet to 16-bit stereo PCM
 * and appends it to a memory stream. StopCapture ends the thread, raises quiet recordings in level
 * and wraps the PCM in a 44-byte WAV header. EncodeToFile reads that header back, then feeds the
 * PCM data to the writer in chunks of about one second. The capturing flag and the PCM stream are
 * shared between the caller's thread and the capture thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using App.Localization;

namespace AudioCapture{
    // =====================================================================
    // LOOPBACK — WASAPI 共有モードで既定の再生デバイスを captureする。
    // =====================================================================
    public class LoopbackRecorder{
        /// <summary>
        /// Lets only one StartCapture or StopCapture run at a time, so device setup and teardown
        /// never overlap.
        /// </summary>
        private readonly object syncRoot=new object();
        private Thread captureThread;
        /// <summary>
        /// Volatile because CaptureLoop reads it on its own thread. StopCapture clears it to end
        /// that loop.
        /// </summary>
        private volatile bool capturing;
        /// <summary>
        /// The raw COM references obtained here are the ones ReleaseInterfaces releases. The typed
        /// fields below wrap the same objects.
        /// </summary>
        private IntPtr audioClientPtr=IntPtr.Zero;   // IAudioClient
        private IntPtr captureClientPtr=IntPtr.Zero;   // IAudioCaptureClient
        private IAudioClient audioClient;
        private IAudioCaptureClient captureClient;
        private MemoryStream pcmStream;   // 生PCM 16bit
        /// <summary>
        /// These defaults are replaced by StartCapture from the device mix format before any packet
        /// is processed.
        /// </summary>
        private int sampleRate=48000;
        private int channelCount=2;
        private int bitsPerSample=32;          // サンプルあたりbit数
        private bool isFloat=true;
        private static readonly Guid AudioClientIid=new Guid(StringResources.GetString5());
        private static readonly Guid AudioCaptureClientIid=new Guid(StringResources.GetString6());

        public bool IsCapturing(){
            return capturing;
        }

        public bool StartCapture(){
            lock(syncRoot){
                // A second call while recording reports success without reopening the device.
                if(capturing)return true;
                try{
                    var enumerator=(IMMDeviceEnumerator)(new MMDeviceEnumeratorComObject());
                    // 既定の再生デバイス（このPCから聞こえる音）
                    IMMDevice device;
                    // Render flow with console role selects the output endpoint, so loopback
                    // records what the speakers play rather than a microphone.
                    int r=enumerator.GetDefaultAudioEndpoint(0/*eRender*/,0/*eConsole*/,out device);
                    if(r!=0||device==null)return false;

                    r=device.Activate(AudioClientIid,23/*CLSCTX_ALL*/,IntPtr.Zero,out audioClientPtr);
                    if(r!=0||audioClientPtr==IntPtr.Zero)return false;
                    audioClient=(IAudioClient)Marshal.GetObjectForIUnknown(audioClientPtr);

                    IntPtr mixFmt;
                    r=audioClient.GetMixFormat(out mixFmt);
                    if(r!=0||mixFmt==IntPtr.Zero){ReleaseInterfaces();return false;}
                    // Rate, channel count, bit depth and the float test are kept because
                    // ProcessPacket decides from them how to read each buffer.
                    var wf=(WAVEFORMATEX)Marshal.PtrToStructure(mixFmt,typeof(WAVEFORMATEX));
                    sampleRate=(int)wf.nSamplesPerSec;
                    channelCount=wf.nChannels;
                    bitsPerSample=wf.wBitsPerSample;
                    // Format tag 65534 is treated as float here, together with tag 3.
                    isFloat=(wf.wFormatTag==3/*IEEE_FLOAT*/)||(wf.wFormatTag==65534/*EXTENSIBLE*/);

                    long duration=20000000L; // 2秒（100ns単位）
                    // The mix format is passed as it is, so the capture buffers arrive in exactly
                    // the layout recorded above.
                    r=audioClient.Initialize(0/*SHARED*/,0x00020000/*LOOPBACK*/,duration,0,mixFmt,IntPtr.Zero);
                    // Freed straight after Initialize, whether it succeeded or not. The struct
                    // copy wf keeps the values that are needed later.
                    Marshal.FreeCoTaskMem(mixFmt);
                    if(r!=0){ReleaseInterfaces();return false;}

                    r=audioClient.GetService(AudioCaptureClientIid,out captureClientPtr);
                    if(r!=0||captureClientPtr==IntPtr.Zero){ReleaseInterfaces();return false;}
                    captureClient=(IAudioCaptureClient)Marshal.GetObjectForIUnknown(captureClientPtr);

                    // A fresh stream for each session. StopCapture disposes it and sets it to
                    // null.
                    pcmStream=new MemoryStream();
                    // Set before Start so the loop thread sees true from its first check. It is
                    // reset below if Start fails.
                    capturing=true;
                    r=audioClient.Start();
                    if(r!=0){
                        capturing=false;
                        ReleaseInterfaces();
                        return false;
                    }
                    // The thread starts only after the client has started. As a background thread
                    // it does not keep the process alive.
                    captureThread=new Thread(CaptureLoop);
                    captureThread.IsBackground=true;
                    captureThread.Priority=ThreadPriority.AboveNormal;
                    captureThread.Name=StringResources.GetString0();
                    captureThread.Start();
                    return true;
                }catch{
                    ReleaseInterfaces();
                    return false;
                }
            }
        }

        private void CaptureLoop(){
            while(capturing){
                try{
                    uint packetSize;
                    int r=captureClient.GetNextPacketSize(out packetSize);
                    // When no packet is waiting or the query fails, the loop polls again after 5
                    // ms.
                    if(r!=0||packetSize==0){Thread.Sleep(5);continue;}
                    while(packetSize>0&&capturing){
                        IntPtr buffer;
                        uint framesCaptured;
                        uint flags;
                        ulong devicePos,qpc;
                        r=captureClient.GetBuffer(out buffer,out framesCaptured,out flags,out devicePos,out qpc);
                        if(r!=0)break;
                        if(framesCaptured>0){
                            // Bit 2 is the WASAPI silent flag. ProcessPacket then ignores the
                            // buffer contents and writes zeros.
                            bool silent=(flags&2)!=0;
                            ProcessPacket(buffer,framesCaptured,silent);
                        }
                        // Every GetBuffer is matched by a ReleaseBuffer with the same frame count
                        // before the next packet is asked for.
                        captureClient.ReleaseBuffer(framesCaptured);
                        captureClient.GetNextPacketSize(out packetSize);
                    }
                }catch{
                    // Exceptions are swallowed, and the loop retries after 5 ms until capturing is
                    // cleared.
                    Thread.Sleep(5);
                }
            }
        }

        /// <summary>
        /// Always emits 4 bytes per frame, one 16-bit left and one 16-bit right sample, whatever
        /// the device format.
        /// </summary>
        private unsafe void ProcessPacket(IntPtr buffer,uint frameCount,bool silent){
            if(pcmStream==null||frameCount==0)return;
            byte[] frame=new byte[frameCount*4];
            int op=0;
            // Silent packets still add zero bytes of full length, so the recording's timing
            // matches the real elapsed audio.
            if(silent||buffer==IntPtr.Zero){
                lock(pcmStream){pcmStream.Write(frame,0,frame.Length);}
                return;
            }
            // For example, 0.5 becomes 16383.5 and the cast truncates it to 16383. A value of 1.7
            // is clamped to 1 and becomes 32767.
            if(isFloat&&bitsPerSample==32){
                float* p=(float*)buffer.ToPointer();
                for(uint i=0;i<frameCount;i++){
                    float fl=*p++;
                    // Mono input is copied to both sides. With 6 channels, two are read and the
                    // pointer skips the other 4.
                    float fr=(channelCount>=2)?*p++:fl;
                    if(channelCount>2)p+=(channelCount-2);
                    if(fl>1f)fl=1f;else if(fl<-1f)fl=-1f;
                    if(fr>1f)fr=1f;else if(fr<-1f)fr=-1f;
                    short sl=(short)(fl*32767f);
                    short sr=(short)(fr*32767f);
                    // Low byte first, which is the little-endian order WAV expects.
                    frame[op++]=(byte)(sl&0xff);
                    frame[op++]=(byte)((sl>>8)&0xff);
                    frame[op++]=(byte)(sr&0xff);
                    frame[op++]=(byte)((sr>>8)&0xff);
                }
            }else if(bitsPerSample==16){
                short* p=(short*)buffer.ToPointer();
                for(uint i=0;i<frameCount;i++){
                    short l=*p++;
                    short r=(channelCount>=2)?*p++:l;
                    if(channelCount>2)p+=(channelCount-2);
                    frame[op++]=(byte)(l&0xff);
                    frame[op++]=(byte)((l>>8)&0xff);
                    frame[op++]=(byte)(r&0xff);
                    frame[op++]=(byte)((r>>8)&0xff);
                }
            }else{
                // Other formats are copied byte for byte, frameCount*4 bytes, without conversion.
                int copyLen=Math.Min(frame.Length,(int)frameCount*4);
                Marshal.Copy(buffer,frame,0,copyLen);
            }
            // Locks the same stream object StopCapture locks, so ToArray never sees a write in
            // progress.
            lock(pcmStream){pcmStream.Write(frame,0,frame.Length);}
        }

        /// <summary>
        /// 音量の小さすぎる収録を自動で底上げする。
        /// ただの再生実音を外から足すのではなく、録音内部の正規化です（尖端はクリップ防止）。
        /// </summary>
        private static void Normalize(byte[] pcm){
            // Reads the buffer as little-endian signed 16-bit samples and finds the peak absolute
            // value.
            if(pcm==null||pcm.Length<4)return;
            int n=pcm.Length/2;
            int max=0;
            for(int i=0;i<n;i++){
                int lo=pcm[i*2];
                // The sbyte cast carries the sign. Bytes 0x10, 0xFF give (-1<<8)|16 = -240.
                int hi=(sbyte)pcm[i*2+1];
                int s=(hi<<8)|lo;
                int a=s<0?-s:s;
                if(a>max)max=a;
            }
            if(max<150)return; // もともと聞こえないほど小さい時はいじらない
            const int Target=31800; // ほぼ最大（クリップ余裕あり）
            // A peak of 10000 gives a scale of 3.18 and is applied. A peak of 5000 gives 6.36 and
            // is capped to 3.2. A peak of 31500 gives 1.0095 and is left unchanged.
            double scale=(double)Target/max;
            if(scale>3.2)scale=3.2; // ブーストし過ぎも抑える
            if(scale<=1.02)return;  // すでに十分大きい時はそのまま
            for(int i=0;i<n;i++){
                int lo=pcm[i*2];
                int hi=(sbyte)pcm[i*2+1];
                int s=(hi<<8)|lo;
                // Rounds each scaled sample and saturates it to the 16-bit range, then writes it
                // back in place.
                int v=(int)Math.Round(s*scale);
                if(v>32767)v=32767;else if(v<-32768)v=-32768;
                pcm[i*2]=(byte)(v&0xff);
                pcm[i*2+1]=(byte)((v>>8)&0xff);
            }
        }

        /// <summary>録音を止め、WAVのバイト列を返す。</summary>
        public byte[] StopCapture(){
            lock(syncRoot){
                if(!capturing)return null;
                // Cleared first so CaptureLoop leaves its loops, then joined for at most 600 ms
                // before the client is stopped.
                capturing=false;
                try{if(captureThread!=null&&captureThread.IsAlive)captureThread.Join(600);}catch{}
                try{if(audioClient!=null)audioClient.Stop();}catch{}
                ReleaseInterfaces();
                byte[] bytes=null;
                if(pcmStream!=null){
                    // Under the stream lock the data is copied out and the stream is discarded, so
                    // a late ProcessPacket finds it null and returns.
                    lock(pcmStream){bytes=pcmStream.ToArray();pcmStream.Dispose();pcmStream=null;}
                }
                if(bytes==null||bytes.Length==0)return null;
                Normalize(bytes);
                // Channels 2 and bits 16 match ProcessPacket's output. Only the rate comes from
                // the device.
                return BuildWav(bytes,sampleRate,2,16);
            }
        }

        /// <summary>
        /// Writes a 44-byte PCM WAV header and then the data. riffSize counts everything after the
        /// first 8 bytes, so 44-8 = 36 plus dataSize. At 48000 Hz stereo 16-bit, bytesPerFrame is 4
        /// and byteRate is 192000.
        /// </summary>
        private static byte[] BuildWav(byte[] pcm,int rate,int channels,int bits){
            int bytesPerFrame=channels*(bits/8);
            int byteRate=rate*bytesPerFrame;
            int dataSize=pcm.Length;
            int riffSize=36+dataSize;
            byte[] wav=new byte[44+dataSize];
            using(BinaryWriter w=new BinaryWriter(new MemoryStream(wav))){
                w.Write(Encoding.ASCII.GetBytes(StringResources.GetString1()));
                w.Write(riffSize);
                w.Write(Encoding.ASCII.GetBytes(StringResources.GetString2()));
                w.Write(Encoding.ASCII.GetBytes(StringResources.GetString3()));
                // 16 is the length of the fmt chunk body, and format tag 1 means integer PCM.
                w.Write(16);
                w.Write((ushort)1);
                w.Write((ushort)channels);
                w.Write(rate);
                w.Write(byteRate);
                w.Write((ushort)bytesPerFrame);
                w.Write((ushort)bits);
                w.Write(Encoding.ASCII.GetBytes(StringResources.GetString4()));
                w.Write(dataSize);
                w.Write(pcm);
            }
            return wav;
        }

        /// <summary>
        /// Each pointer is zeroed after release, so repeated calls from the failure paths and from
        /// StopCapture release nothing twice.
        /// </summary>
        private void ReleaseInterfaces(){
            try{
                if(captureClientPtr!=IntPtr.Zero){Marshal.Release(captureClientPtr);captureClientPtr=IntPtr.Zero;}
                if(audioClientPtr!=IntPtr.Zero){Marshal.Release(audioClientPtr);audioClientPtr=IntPtr.Zero;}
                captureClient=null;
                audioClient=null;
            }catch{}
        }
    }

    // =====================================================================
    // WAV → 圧縮音声ファイル変換（Media Foundation の SinkWriter 経由）
    // =====================================================================
    internal static class WavFileWriter{
        private static readonly Guid MajorTypeKey=new Guid(StringResources.GetString7());
        private static readonly Guid SubtypeKey=new Guid(StringResources.GetString8());

        [DllImport("mfplat.dll",ExactSpelling=true)]
        private static extern int MFStartup(uint version,uint flags);

        [DllImport("mfplat.dll",ExactSpelling=true)]
        private static extern int MFShutdown();

        [DllImport("mfplat.dll",ExactSpelling=true)]
        private static extern int MFCreateMediaType(out IntPtr mediaType);

        [DllImport("mfplat.dll",ExactSpelling=true)]
        private static extern int MFCreateSample(out IMFSample sample);

        [DllImport("mfplat.dll",ExactSpelling=true)]
        private static extern int MFCreateMemoryBuffer(uint maxLength,out IMFMediaBuffer buffer);

        [DllImport("mfreadwrite.dll",ExactSpelling=true,CharSet=CharSet.Unicode)]
        private static extern int MFCreateSinkWriterFromURL(string outputUrl,IntPtr byteStream,IntPtr attributes,out IMFSinkWriter sinkWriter);

        private static readonly Guid BitsPerSampleKey=new Guid(StringResources.GetString9());
        private static readonly Guid SampleRateKey=new Guid(StringResources.GetString10());
        private static readonly Guid ChannelCountKey=new Guid(StringResources.GetString11());
        private static readonly Guid AvgBytesPerSecondKey=new Guid(StringResources.GetString12());
        private static readonly Guid BlockAlignmentKey=new Guid(StringResources.GetString13());
        private static readonly Guid AudioMajorType=new Guid(StringResources.GetString14());
        private static readonly Guid PcmSubtype=new Guid(StringResources.GetString15());
        private static readonly Guid EncodedSubtype=new Guid(StringResources.GetString16());

        /// <summary>
        /// Returns false on short input, an empty path or any failure. It returns true only when
        /// finalizing succeeds and the output file is larger than 128 bytes.
        /// </summary>
        public static bool EncodeToFile(byte[] wav,string path){
            if(wav==null||wav.Length<=44||String.IsNullOrEmpty(path))return false;
            bool started=false;
            IntPtr inType=IntPtr.Zero,outType=IntPtr.Zero;
            IMFSinkWriter writer=null;
            try{
                // Offsets 22, 24 and 34 are channels, sample rate and bits per sample in a
                // canonical WAV header. Zero channels or bits fall back to 2 and 16.
                uint channels=BitConverter.ToUInt16(wav,22);
                uint rate=BitConverter.ToUInt32(wav,24);
                uint bits=BitConverter.ToUInt16(wav,34);
                if(channels==0)channels=2;
                // The encoder takes only 48000 and 44100. Any other rate fails here, so the caller
                // converts the file another way instead of playing it at the wrong speed.
                if(rate!=48000&&rate!=44100)return false;
                if(bits==0)bits=16;

                int dataStart=44;
                int dataLen=wav.Length-44;
                // Searches from byte 12 up to byte 256 for the four bytes spelling data. A match
                // at 36 gives dataStart 44, and dataLen is clamped to the bytes actually present.
                for(int i=12;i<System.Math.Min(wav.Length-8,256);i++){
                    if(wav[i]=='d'&&wav[i+1]=='a'&&wav[i+2]=='t'&&wav[i+3]=='a'){
                        int size=BitConverter.ToInt32(wav,i+4);
                        dataStart=i+8;
                        dataLen=System.Math.Min(size,wav.Length-dataStart);
                        break;
                    }
                }
                if(dataLen<=0)return false;

                int hr=MFStartup(0x00020070/*MF_VERSION*/,0);
                if(hr!=0)return false;
                started=true;

                // An existing file is deleted first. Failures here are ignored and left to the
                // writer creation.
                try{if(System.IO.File.Exists(path))System.IO.File.Delete(path);}catch{}
                hr=MFCreateSinkWriterFromURL(path,IntPtr.Zero,IntPtr.Zero,out writer);
                if(hr!=0||writer==null)return false;

                hr=MFCreateMediaType(out outType);
                if(hr!=0||outType==IntPtr.Zero)return false;
                var outAttr=(IMFAttributes)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(outType);
                outAttr.SetGUID(MajorTypeKey,AudioMajorType);
                outAttr.SetGUID(SubtypeKey,EncodedSubtype);
                outAttr.SetUINT32(ChannelCountKey,channels);
                outAttr.SetUINT32(SampleRateKey,rate);
                // 40000 bytes per second is an output bitrate of 320,000 bits per second.
                outAttr.SetUINT32(AvgBytesPerSecondKey,40000);
                uint streamIndex;
                hr=writer.AddStream(outType,out streamIndex);
                if(hr!=0)return false;

                // The input type describes the WAV PCM itself. For stereo 16-bit at 48000 Hz,
                // block alignment is 4 and the byte rate is 192000.
                uint bytesPerFrame=channels*(bits/8);
                uint byteRate=rate*bytesPerFrame;
                hr=MFCreateMediaType(out inType);
                if(hr!=0||inType==IntPtr.Zero)return false;
                var inAttr=(IMFAttributes)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(inType);
                inAttr.SetGUID(MajorTypeKey,AudioMajorType);
                inAttr.SetGUID(SubtypeKey,PcmSubtype);
                inAttr.SetUINT32(ChannelCountKey,channels);
                inAttr.SetUINT32(SampleRateKey,rate);
                inAttr.SetUINT32(BitsPerSampleKey,bits);
                inAttr.SetUINT32(BlockAlignmentKey,bytesPerFrame);
                inAttr.SetUINT32(AvgBytesPerSecondKey,byteRate);

                hr=writer.SetInputMediaType(streamIndex,inType,IntPtr.Zero);
                if(hr!=0)return false;
                hr=writer.BeginWriting();
                if(hr!=0)return false;

                // With a byte rate of 192000, each chunk is 192000 bytes, and the last chunk may
                // be shorter.
                int chunk=(int)byteRate; // 約1秒分ずつ
                int offset=0;
                long sampleTime=0;

                while(offset<dataLen){
                    int want=System.Math.Min(chunk,dataLen-offset);
                    IMFMediaBuffer buf;
                    hr=MFCreateMemoryBuffer((uint)want,out buf);
                    if(hr!=0||buf==null)break;
                    IntPtr pData; uint maxLen,curLen;
                    buf.Lock(out pData,out maxLen,out curLen);
                    System.Runtime.InteropServices.Marshal.Copy(wav,dataStart+offset,pData,want);
                    buf.Unlock();
                    buf.SetCurrentLength((uint)want);

                    IMFSample sample;
                    hr=MFCreateSample(out sample);
                    if(hr==0&&sample!=null){
                        // Duration is in 100 ns units. 192000 of 192000 bytes gives 10,000,000,
                        // one second. A 96000-byte tail gives 5,000,000.
                        long dur=(long)((double)want/byteRate*10000000.0);
                        sample.AddBuffer(buf);
                        sample.SetSampleTime(sampleTime);
                        sample.SetSampleDuration(dur);
                        writer.WriteSample(streamIndex,sample);
                        // Each sample starts where the previous one ended, so the timestamps are
                        // continuous.
                        sampleTime+=dur;
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(sample);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(buf);
                    offset+=want;
                }

                // Finalize_ completes the output. The writer is released and set to null here so
                // the finally block does not release it again.
                hr=writer.Finalize_();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(writer);
                writer=null;
                return hr==0&&System.IO.File.Exists(path)&&new System.IO.FileInfo(path).Length>128;
            }catch{
                return false;
            }finally{
                // The writer (unless released above) and both media types are released here on
                // every path, including early returns.
                if(writer!=null)System.Runtime.InteropServices.Marshal.ReleaseComObject(writer);
                if(outType!=IntPtr.Zero)System.Runtime.InteropServices.Marshal.Release(outType);
                if(inType!=IntPtr.Zero)System.Runtime.InteropServices.Marshal.Release(inType);
                // MFShutdown runs only when MFStartup succeeded, keeping the two calls paired.
                if(started)
                {
                    try{MFShutdown();}catch{}
                }
            }
        }
    }
}
