// Stand-in for the Easy Movie Texture plugin's MediaPlayerCtrl component: no video is decoded or shown; a loaded movie "plays" for a short simulated time.
using UnityEngine;

/// <summary>
/// Movie player component. Load starts a simulated playback (when m_bAutoPlay is set) whose
/// position advances with Time.deltaTime; after SimulatedLengthSeconds it calls OnEnd (or starts
/// over when m_bLoop is set). Nothing is rendered.
/// </summary>
public class MediaPlayerCtrl : MonoBehaviour
{
	private enum MEDIAPLAYER_STATE
	{
		NOT_READY,
		READY,
		PLAYING,
		STOPPED,
		END
	}

	/// <summary>
	/// Called when a movie reaches its end.
	/// </summary>
	public delegate void VideoEnd();

	public string m_strFileName;
	public bool m_bAutoPlay = true;
	public bool m_bFullScreen;
	public bool m_bLoop;
	public bool m_bSupportRockchip;

	/// <summary>
	/// Called when the movie ends (not when it loops or is stopped).
	/// </summary>
	public VideoEnd OnEnd;

	/// <summary>
	/// Length in seconds that every loaded movie "plays" for.
	/// </summary>
	public float SimulatedLengthSeconds = 2f;

	private MEDIAPLAYER_STATE state = MEDIAPLAYER_STATE.NOT_READY;
	private float position;

	/// <summary>
	/// Loads a movie asset from Resources (the movie bytes, e.g. a TextAsset).
	/// </summary>
	public static T LoadMovieFromResources<T>(string path) where T : Object
	{
		return Resources.Load<T>(path);
	}

	/// <summary>
	/// Loads a movie by file name; it starts playing at once when m_bAutoPlay is set.
	/// </summary>
	public void Load(string fileName)
	{
		m_strFileName = fileName;
		position = 0f;
		state = m_bAutoPlay ? MEDIAPLAYER_STATE.PLAYING : MEDIAPLAYER_STATE.READY;
	}

	/// <summary>
	/// Stops playback and rewinds.
	/// </summary>
	public void Stop()
	{
		if (state == MEDIAPLAYER_STATE.NOT_READY)
		{
			return;
		}
		position = 0f;
		state = MEDIAPLAYER_STATE.STOPPED;
	}

	/// <summary>
	/// Releases the loaded movie.
	/// </summary>
	public void UnLoad()
	{
		m_strFileName = null;
		position = 0f;
		state = MEDIAPLAYER_STATE.NOT_READY;
	}

	/// <summary>
	/// Playback position in milliseconds (0 when nothing plays).
	/// </summary>
	public int GetSeekPosition()
	{
		if (state == MEDIAPLAYER_STATE.NOT_READY)
		{
			return 0;
		}
		return (int)(position * 1000f);
	}

	private void Update()
	{
		if (state != MEDIAPLAYER_STATE.PLAYING)
		{
			return;
		}
		position += Time.deltaTime;
		if (position < SimulatedLengthSeconds)
		{
			return;
		}
		if (m_bLoop && SimulatedLengthSeconds > 0f)
		{
			position %= SimulatedLengthSeconds;
			return;
		}
		position = SimulatedLengthSeconds;
		state = MEDIAPLAYER_STATE.END;
		if (OnEnd != null)
		{
			OnEnd();
		}
	}
}
