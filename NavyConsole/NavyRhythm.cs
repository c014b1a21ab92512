/*
 * Reads a 16-bit PCM WAV file, mixes it to mono, and estimates tempo, beat phase and beat times.
 * The audio is cut into frames of about 10 ms, and filtered band energies per frame build an
 * onset-novelty curve. That curve is normalized and autocorrelated to pick a tempo lag, then
 * refined by a two-pass phase-locking search over candidate BPMs. Beats laid on the resulting grid
 * are snapped to nearby novelty peaks, and the cancelled callback is polled once per second of
 * audio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class NavyRhythm {
  internal static object Analyze(string path, double start, Func<bool> cancelled) {
    float[] audio;
    int rate;
    using(var r = new BinaryReader(File.OpenRead(path))) {
      if(new string(r.ReadChars(4)) != "RIFF") throw new IOException("Invalid analysis WAV.");
      r.ReadInt32();
      if(new string(r.ReadChars(4)) != "WAVE") throw new IOException("Invalid analysis WAV.");
      int ch=0,bits=0,sampleRate=0,codec=0; byte[] data=null;
      // RIFF chunks are walked by header, and odd-length payloads are followed by one pad byte,
      // hence `len & 1`; only "fmt " and "data" are read, and other chunks are skipped.
      while(r.BaseStream.Position + 8 <= r.BaseStream.Length) {
        string id=new string(r.ReadChars(4));
        int len=r.ReadInt32();
        if(len < 0 || r.BaseStream.Position + len > r.BaseStream.Length) throw new IOException("Truncated analysis WAV.");
        long next=r.BaseStream.Position + len + (len & 1);
        if(id=="fmt ") {
          // Fields are read in order: codec, channels, rate, then byte rate and block align (both
          // skipped), then bits per sample.
          codec=r.ReadInt16(); ch=r.ReadInt16(); sampleRate=r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits=r.ReadInt16();
        } else if(id=="data") data=r.ReadBytes(len);
        r.BaseStream.Position=next;
      }
      if(codec!=1||bits!=16||ch<1||ch>2||sampleRate<8000||data==null) throw new IOException("Expected 16-bit analysis audio.");
      // Integer division drops a trailing partial sample frame; for stereo each frame is 4 bytes,
      // and its channels are averaged into one value in [-1, 1).
      audio=new float[data.Length/(2*ch)];
      for(int i=0;i<audio.Length;i++){double s=0;for(int c=0;c<ch;c++)s+=BitConverter.ToInt16(data,(i*ch+c)*2)/32768d;audio[i]=(float)(s/ch);}
      rate=sampleRate;
    }
    // With 44100 Hz, hop is 441 samples and step is 0.01 s; frames rounds up so a partial last hop
    // still gets a frame.
    int hop=Math.Max(1,rate/100),frames=(audio.Length+hop-1)/hop;double step=hop/(double)rate;
    double[,] bands=new double[frames,3];double[] rms=new double[frames];
    double a1=0,a2=0,a3=0,a4=0,a5=0,hp=0;
    // These are one-pole coefficients. A 25 Hz high-pass is subtracted from x, four cascaded 180
    // Hz low-passes give the low band a4, mid is a5 - a1 with a5 at 2200 Hz, and high is x - a5.
    double k1=1-Math.Exp(-2*Math.PI*180d/rate),k2=1-Math.Exp(-2*Math.PI*2200d/rate),k3=1-Math.Exp(-2*Math.PI*25d/rate);
    for(int i=0;i<audio.Length;i++){if(i%rate==0&&cancelled()) throw new OperationCanceledException();double x=audio[i];
      hp += k3*(x-hp);x-=hp;a1+=k1*(x-a1);a2+=k1*(a1-a2);a3+=k1*(a2-a3);a4+=k1*(a3-a4);a5+=k2*(x-a5);int m=i/hop;
      bands[m,0]+=a4*a4;bands[m,1]+=(a5-a1)*(a5-a1);bands[m,2]+=(x-a5)*(x-a5);rms[m]+=x*x;}
    double[] levels=new double[frames];for(int i=0;i<frames;i++)levels[i]=Math.Sqrt(bands[i,0]/hop);
    // Range is the 10th-to-90th percentile spread of low-band level relative to the 90th; flat
    // audio falls below 0.1 and is rejected later.
    Array.Sort(levels);double range=frames>0?(levels[(int)((frames-1)*.9)]-levels[(int)((frames-1)*.1)])/Math.Max(1e-9,levels[(int)((frames-1)*.9)]):0;
    double[] novelty=new double[frames];double[] prev=new double[3];for(int i=0;i<frames;i++)for(int b=0;b<3;b++){
      // Only rises in log band level count, weighted 3, 0.15 and 0.03 so low-band hits dominate.
      double v=Math.Log(1+100*Math.Sqrt(bands[i,b]/hop)),d=Math.Max(0,v-prev[b]);prev[b]=v;novelty[i]+=d*(b==0?3:b==1?.15:.03);
    }
    double[] prefix=new double[frames+1];for(int i=0;i<frames;i++)prefix[i+1]=prefix[i]+novelty[i];
    // Subtracts 0.6 times the mean over a 41-frame window to remove slow swells, clamping at zero.
    for(int i=0;i<frames;i++){int lo=Math.Max(0,i-20),hi=Math.Min(frames,i+21);double local=.6*(prefix[hi]-prefix[lo])/(hi-lo);novelty[i]=Math.Max(0,novelty[i]-local);}
    double[] sorted=novelty.Where(x=>x>1e-8).OrderBy(x=>x).ToArray();double p90=sorted.Length>0?sorted[(int)((sorted.Length-1)*.9)]:0;
    if(p90>0)for(int i=0;i<frames;i++)novelty[i]=Math.Min(2,novelty[i]/p90);
    // At step 0.01, 1/0.6 rounds to 2, giving 50 envelope points per second.
    var samples=new List<object>();int decimation=Math.Max(1,(int)Math.Round(1/(60*step)));
    for(int i=0;i<frames;i+=decimation) samples.Add(new object[]{start+i*step,Math.Sqrt(rms[i]/hop)*100});
    var onsets=new List<int>();
    for(int i=1;i<frames-1;i++){ if(novelty[i]>.12&&novelty[i]>=novelty[i-1]&&novelty[i]>novelty[i+1])onsets.Add(i);}
    // Inputs under 100 frames, with fewer than three onsets, or with weak novelty return empty
    // rhythm fields.
    if(frames<100||onsets.Count<3||p90<.005||range<.1)
      return NavyConsole.Map("samples",samples,"onsets",new object[0],"beats",new object[0],"bpm",0,"offset",0,"confidence",0);
    // At step 0.01, the lags span 30 (200 BPM) to 100 (60 BPM); acf is sized so lags doubled and
    // tripled stay in range.
    int min=(int)Math.Floor(60/(200*step)),max=(int)Math.Ceiling(60/(60*step));
    double[] acf=new double[max*4+2];
    for(int l=min;l<acf.Length&&l<frames/2;l++){
      double ac=0,aa=0,bb=0;
      for(int i=l;i<frames;i++){double x=novelty[i],y=novelty[i-l];ac+=x*y;aa+=x*x;bb+=y*y;}
      acf[l]=ac/Math.Sqrt(Math.Max(1e-12,aa*bb));
    }
    double score=-1,bpm=0;int lag=0;
    for(int i=min;i<=max;i++){
      double b=60/(i*step);if(b<60||b>200)continue;
      double v=acf[i]+.45*acf[i*2]+.2*acf[i*3];
      v *= b>170?.94:b<75?.97:1;
      if(v>score){score=v;bpm=b;lag=i;}
    }
    double phase=0,beatLock=-1,hint=bpm;int stride=Math.Max(1,onsets.Count/2000);
    for(int pass=0;pass<2;pass++){
      double bestScore=-1;
      var lo=pass==0?60.0:Math.Max(60.0,hint-.4);var hi=pass==0?200.0:Math.Min(200.0,hint+.4);var increment=pass==0?.2:.005;
      for(double cand=lo;cand<=hi;cand+=increment){
        double interval=60/cand,re=0,im=0,weight=0;
        // Each onset adds a vector at its phase within the candidate period, weighted by strength.
        // phaseLock reaches 1 when all onsets share one phase.
        for(int n=0;n<onsets.Count;n+=pass==0?1:stride){int i=onsets[n];if(pass==0&&i*step>30)break;double strength=novelty[i],angle=(i*step)/interval*2*Math.PI;re+=strength*Math.Cos(angle);im+=strength*Math.Sin(angle);weight+=strength;}
        double phaseLock=Math.Sqrt(re*re+im*im)/Math.Max(1e-12,weight);
        int coarseLag=(int)Math.Round(interval/step);
        double scoreCand=.85*phaseLock+.15*acf[Math.Min(acf.Length-1,coarseLag)];if(cand>170)scoreCand*=.97;
        if(scoreCand>bestScore){bestScore=scoreCand;beatLock=phaseLock;bpm=cand;phase=Math.Atan2(im,re)/(2*Math.PI);lag=coarseLag;}
      }
      hint=bpm;
    }
    bpm=Math.Round(bpm,2);
    // At 120 BPM with phase 0.25, offset is 0.125 s. An offset within 0.75 frame of the next beat
    // wraps to 0.
    double beatInterval=60/bpm;if(phase<0)phase+=1;double offset=phase*beatInterval;if(beatInterval-offset<step*.75)offset=0;
    var beats=new List<double>();
    double matched=0,tested=0;
    for(double t=offset;t<frames*step;t+=beatInterval){
      // At 120 BPM the radius is min(60 ms, 60 ms) / 0.01 = 6 frames, and the Gaussian favors
      // peaks near the predicted time.
      int center=(int)Math.Round(t/step);int radius=Math.Max(1,(int)Math.Round(Math.Min(.06,beatInterval*.12)/step));int at=center;double val=0;
      for(int i=Math.Max(1,center-radius);i<Math.Min(frames-1,center+radius+1);i++){
        double v=novelty[i]*Math.Exp(-.5*Math.Pow((i-center)/(double)radius,2));
        if(v>val){val=v;at=i;}
      }
      if(val>.18)matched++;tested++;
      double snapped=val>.18?at*step:t;if(snapped>=0&&snapped<frames*step)beats.Add(start+snapped);
    }
    double hit=matched/Math.Max(1.0,tested);
    // Blends phase lock, the share of beats snapped to a peak, and autocorrelation at the chosen
    // lag, then clamps the result into 0..100.
    int confidence=(int)Math.Round(100*Math.Min(1,Math.Max(0,.45*beatLock+.35*hit+.2*Math.Min(1,acf[lag]))));
    if(frames*step<8)confidence=Math.Min(confidence,75);
    return NavyConsole.Map("samples",samples,"onsets",onsets.Select(i=>new double[]{start+i*step,novelty[i]}).ToArray(),"beats",beats,"bpm",bpm,"offset",Math.Round(offset*1000),"confidence",confidence);
  }
}
