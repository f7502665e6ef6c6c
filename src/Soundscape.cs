/*
 * Builds the music loop and fallback effect clips procedurally in Start, and loads narration and
 * impact banks from Resources. Every frame, Update runs SyncNarration, which derives a section and
 * line index from Game's view and mode and restarts the voice only when they change. The state
 * carried between frames is NarrationSection, NarrationIndex and narrationPaused. Game must be
 * assigned before Start because setup reads Game.Testing.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalrotec
{
    /// A tiny procedural orchestra: a sparse minor nocturne plus recorded impacts
    /// and Korean narration.
    public class Soundscape : MonoBehaviour
    {
        public const float NarrationStart = 0.15f;
        public const float NarrationSecond = 5.05f;
        private AudioSource narration;
        private AudioClip[] arrivalClips;
        private AudioClip[] prologueClips;
        private AudioClip[] finalClips;
        private AudioClip epilogueClip;
        private float endingStarted;
        private bool narrationPaused;
        public Game Game;
        public StoryVoice NarrationSection{get;private set;}
        public static readonly string[] ArrivalLines={"버스에서 내리자, 차가운 안개가 발목을 감쌌다.","불 꺼진 거리 끝에서, 무언가 움직였다."};
        /// <summary>
        /// The arrival line the narration speaks at this opening time; empty before NarrationStart.
        /// </summary>
        public static string ArrivalText(float openingTime)=>openingTime<NarrationStart?"":ArrivalLines[openingTime<NarrationSecond?0:1];
        /// <summary>
        /// Expects exactly two clips, which matches ArrivalLines; it checks presence only.
        /// </summary>
        public bool NarrationReady=>arrivalClips!=null&&arrivalClips.Length==2&&arrivalClips[0]&&arrivalClips[1];
        public bool NarrationPaused=>narrationPaused;
        /// <summary>
        /// Stricter than NarrationReady, because ClipsReady also requires each clip to be loaded
        /// and at least one second long.
        /// </summary>
        public bool StoryNarrationReady=>ClipsReady(prologueClips,GameData.Prologue.Length)&&ClipsReady(finalClips,GameData.FinalLines.Length)&&epilogueClip&&NarrationReady;
        public bool NarrationPlaying=>narration&&narration.isPlaying;
        public string NarrationClipName=>narration&&narration.clip?narration.clip.name:"";
        public float NarrationPosition=>narration&&narration.clip?narration.time:0;
        public float NarrationDuration=>narration&&narration.clip?narration.clip.length:0;
        public bool NarrationDucksMusic=>NarrationPlaying||narrationPaused;
        /// <summary>
        /// The time the second arrival line finishes, or 0 when arrival clips are missing.
        /// </summary>
        public float NarrationEnd=>NarrationReady?NarrationSecond+arrivalClips[1].length:0;

        static bool ClipsReady(AudioClip[] clips,int count)
        {
            if(clips==null||clips.Length!=count)return false;
            for(int i=0;i<clips.Length;i++)if(!clips[i]||clips[i].length<1||clips[i].loadState!=AudioDataLoadState.Loaded)return false;
            return true;
        }

        static AudioClip[] LoadNarration(string prefix,int count)
        {
            AudioClip[] clips=new AudioClip[count];
            // Produces one-based two-digit names such as Prologue01 and Prologue02.
            for(int i=0;i<count;i++)clips[i]=LoadVoice(prefix+(i+1).ToString("00"));
            return clips;
        }

        static AudioClip LoadVoice(string name)
        {
            var clip=Resources.Load<AudioClip>("Audio/Narration/"+name);
            // Starts loading the audio data, and ClipsReady later checks loadState.
            if(clip)clip.LoadAudioData();
            return clip;
        }

        void SetupNarration()
        {
            narration=gameObject.AddComponent<AudioSource>();narration.playOnAwake=false;narration.volume=.95f;
            // With ignoreListenerPause set, pausing is handled by SyncNarration's own Pause and
            // UnPause instead of the listener.
            narration.mute=Game.Testing;narration.ignoreListenerPause=true;
            arrivalClips=LoadNarration("Arrival",ArrivalLines.Length);
            prologueClips=LoadNarration("Prologue",GameData.Prologue.Length);
            finalClips=LoadNarration("Final",GameData.FinalLines.Length);
            epilogueClip=LoadVoice("Epilogue01");
        }

        public void StopNarration()
        {
            if(narration){narration.Stop();narration.clip=null;}
            // Resetting the index to -1 makes the next sync start a line again.
            NarrationSection=StoryVoice.None;NarrationIndex=-1;narrationPaused=false;
        }

        public void SyncNarration()
        {
            if(!narration)return;
            // Priority runs prologue, then opening, then victory; any other mode stops narration.
            StoryVoice section=Game.PrologueView?StoryVoice.Prologue:Game.OpeningView?StoryVoice.Arrival:
                Game.Mode==GameMode.Victory?StoryVoice.Ending:StoryVoice.None;
            if(section==StoryVoice.None){if(NarrationSection!=StoryVoice.None)StopNarration();return;}
            // The timestamp is taken on every section change but is read only by the Ending
            // branch.
            if(section!=NarrationSection){StopNarration();NarrationSection=section;endingStarted=Time.unscaledTime;}
            bool pause=Game.Mode==GameMode.Paused;
            if(pause!=narrationPaused){if(pause)narration.Pause();else narration.UnPause();narrationPaused=pause;}
            int next=section==StoryVoice.Arrival
                ?(Game.OpeningTime<NarrationStart?-1:Game.OpeningTime<NarrationSecond?0:1)
                :section==StoryVoice.Prologue
                    ?Game.IntroPage
                    :(epilogueClip&&Time.unscaledTime-endingStarted<epilogueClip.length+.4f?0:1);
            // While paused, the index is not advanced, so resuming continues the paused clip.
            if(next==NarrationIndex||pause)return;
            // An index below zero leaves the source stopped.
            narration.Stop();NarrationIndex=next;if(next<0)return;
            narration.clip=section==StoryVoice.Arrival?arrivalClips[next]
                :section==StoryVoice.Prologue?prologueClips[Mathf.Clamp(next,0,prologueClips.Length-1)]
                :next==0?epilogueClip
                    :finalClips[Mathf.Clamp(Game.Selected,0,finalClips.Length-1)];
            if(narration.clip)narration.Play();
        }

        public int NarrationIndex{get;private set;}=-1;
        public bool UsingRecordedImpacts{get;private set;}
        readonly Dictionary<string,AudioClip[]> banks=new Dictionary<string,AudioClip[]>();
        /// <summary>
        /// Fixed seed, so each instance replays the same pitch and clip variation sequence.
        /// </summary>
        readonly System.Random pick=new System.Random(20260920);

        AudioClip[] Bank(string name)
        {
            // Results are cached even when empty, so a missing folder is looked up only once.
            if(!banks.TryGetValue(name,out var clips))banks[name]=clips=Resources.LoadAll<AudioClip>("Audio/"+name);
            return clips;
        }

        void PlayBank(string name,AudioClip fallback,float pitch,float volume=.72f)
        {
            if(Game.Testing)return;
            var clips=Bank(name);
            // With no recorded bank, the procedural fallback plays instead. Step passes null, so
            // it stays silent.
            if(clips==null||clips.Length==0){Play(fallback,pitch);return;}
            if(!sfx)return;
            // Jitters pitch by a factor between 0.94 and 1.06.
            sfx.pitch=pitch*(.94f+(float)pick.NextDouble()*.12f);
            sfx.PlayOneShot(clips[pick.Next(clips.Length)],volume);
        }

        AudioSource music, sfx;
        AudioClip hit, swing, block, dash, chime, growl;
        float silence;

        void Start() {
            music=gameObject.AddComponent<AudioSource>();sfx=gameObject.AddComponent<AudioSource>();
            SetupNarration();
            music.clip=Score();music.loop=true;music.volume=.18f;
            if(!Game.Testing)music.Play();
            hit=Noise("Leather and bamboo",.12f,110,1);swing=Noise("Air",.18f,450,.45f);
            block=Noise("Silver guard",.19f,1100,.4f);dash=Noise("Cloth",.2f,260,.35f);
            chime=Noise("Relic",.65f,660,.18f);growl=Noise("Monster",.65f,63,.6f);
            // True only when both the Body and Blade banks have clips.
            UsingRecordedImpacts=Bank("Body").Length>0&&Bank("Blade").Length>0;
        }
        void Update(){
            // The silence countdown runs in unscaled time, and master volume is reapplied from the
            // save each frame.
            silence-=Time.unscaledDeltaTime;AudioListener.volume=Game.Save.volume;
            SyncNarration();
            // Target volume is 0 during silence, 0.035 under narration, 0.2 while playing and 0.12
            // otherwise, approached at rate 8 per unscaled second.
            if(music)music.volume=Mathf.Lerp(music.volume,silence>0?0:NarrationDucksMusic?.035f:Game.Mode==GameMode.Playing?.2f:.12f,Time.unscaledDeltaTime*8);
        }
        void Play(AudioClip c,float pitch=1){if(Game.Testing||!sfx||!c)return;sfx.pitch=pitch;sfx.PlayOneShot(c,.6f);}        
        /// <summary>
        /// Light swings rise 0.12 in pitch per character index, so character 2 plays at 1.24, while
        /// heavy swings drop to 0.75.
        /// </summary>
        public void Swing(int character,bool heavy=false){Play(swing,heavy?.75f:1+character*.12f);}
        /// <summary>
        /// Character 0 uses the blade banks and any other character the body banks.
        /// </summary>
        public void Hit(int character,bool heavy){PlayBank(character==0?(heavy?"BladeHeavy":"Blade"):(heavy?"BodyHeavy":"Body"),hit,heavy?.92f:1.04f,heavy?.85f:.7f);}
        public void Dash() { Play(dash); }
        public void Block() { PlayBank("Block",block,1,.72f); }
        public void Parry() { PlayBank("Parry",block,1.06f,.8f); }
        public void Step() { PlayBank("Step",null,1,.3f); }
        public void Chime() { PlayBank("Chime",chime,1,.55f); }
        public void Growl() { Play(growl); }
        public void Thump() { PlayBank("Thump",growl,1,.9f); }
        public void Silence(float seconds) { silence = seconds; }

        /// <summary>
        /// Mono at 22050 Hz: a sine at hz plus random noise smoothed by lerping 0.3 toward each new
        /// value, under a squared decay. The seed is the name length times 41, so names of equal
        /// length share the noise; for example, "Air" seeds 123 and lasts 0.18 s, or 3969 samples.
        /// </summary>
        AudioClip Noise(string name,float length,float hz,float grit){
            int rate=22050;float[] d=new float[(int)(rate*length)];var r=new System.Random(name.Length*41);float last=0;
            for(int i=0;i<d.Length;i++){float t=i/(float)rate;last=Mathf.Lerp(last,(float)r.NextDouble()*2-1,.3f);
                float env=Mathf.Pow(1-i/(float)d.Length,2);
                d[i]=(Mathf.Sin(t*hz*Mathf.PI*2)*.3f+last*grit)*env;
            }
            var clip=AudioClip.Create(name,d.Length,1,rate,false);clip.SetData(d,0);return clip;
        }
        AudioClip Score(){
            // 16 bars of three 0.68 s beats last about 32.6 s.
            int rate=22050;float bar=.68f;int bars=16;int n=(int)(rate*bar*3*bars);float[] d=new float[n];
            int[] melody={45,45,41,41,43,43,40,40,45,45,48,48,41,43,40,40};
            for(int i=0;i<n;i++){
                float t=i/(float)rate;int bi=Mathf.Min(bars-1,(int)(t/(bar*3)));float bt=t%(bar*3);
                // Note numbers map to Hz by 440·2^((m-69)/12), so 45 gives 110 Hz.
                float f=440*Mathf.Pow(2,(melody[bi]-69)/12f);
                // Each bar fades in over 80 ms and out over 150 ms.
                float env=Mathf.Min(1,bt/.08f)*Mathf.Min(1,(bar*3-bt)/.15f);
                // Stacks offsets of 0, 7, 12 and 15 semitones, each with a second harmonic at 0.2,
                // averaged over four.
                float v=0;foreach(int off in new[]{0,7,12,15}){float ff=f*Mathf.Pow(2,off/12f);v+=(Mathf.Sin(t*ff*6.283185f)+.2f*Mathf.Sin(t*ff*12.56637f))/4f;}
                // The bass sits at four times the note frequency and decays as exp(-7t) from each
                // beat.
                float lt=bt%bar;float bass=Mathf.Sin(t*f*4*6.283185f)*Mathf.Exp(-lt*7)*.14f;
                d[i]=(v*.26f+bass)*env;
            }
            var clip=AudioClip.Create("Original nocturne in three",n,1,rate,false);clip.SetData(d,0);return clip;
        }
    }
}
