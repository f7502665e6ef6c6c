/*
 * Names the story voice tracks; None means no voice.
 */
using UnityEngine;

namespace Jalrotec
{
    public enum StoryVoice { None, Prologue, Arrival, Ending }
}
