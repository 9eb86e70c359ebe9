/*
 * Overlay for choosing which server the game uses, with the choice kept in PlayerPrefs. Awake
 * seeds the user-defined server string, builds a solid-colour panel style and listens for the end
 * of loading. Update removes the component once the game config has loaded and reports a
 * production environment. Until that check passes, OnGUI draws nothing. Before loading ends, a
 * button opens a scaled panel where a new setting is picked and saved, and the game is then
 * reloaded.
 */
using UnityEngine;
using System;

public class ServerOverrideMenu : MonoBehaviour
{
	/// <summary>
	/// This stays 0 when GameEvents was unavailable in Awake, and LoadingEndListener then skips the
	/// removal.
	/// </summary>
	int loadingEndEventID=0;
	void Awake()
	{
		if(!PlayerPrefs.HasKey("ServerOverrideUserIP"))
		{
			PlayerPrefs.SetString("ServerOverrideUserIP","127.0.0.1:8080");
		}
		user_ip_text = PlayerPrefs.GetString("ServerOverrideUserIP");

		// A 1x1 texture set to a single colour becomes the panel background, which the style
		// stretches to fill the area.
		background = new Texture2D(1, 1, TextureFormat.ARGB32, false);
		background.SetPixel(0,0, new Color(0,0.5f,1,1));
		background.Apply();

		style = new GUIStyle();
		style.stretchWidth = true;
		style.stretchHeight = true;
		
		style.fixedWidth = 0;
		style.fixedHeight = 0;
	    style.normal.background = background;

		if(Princess.Utils.Service.Get<Princess.Game.Events.GameEvents>() != null)
		{
			loadingEndEventID = Princess.Utils.Service.Get<Princess.Game.Events.GameEvents>().AddEventHandler(Princess.Game.Events.GameEventType.LOADING_END, LoadingEndListener);
		}
		
	}
	
	void LoadingEndListener(object[] args)
	{
		if(loadingEndEventID != 0)
		{
			Princess.Utils.Service.Get<Princess.Game.Events.GameEvents>().RemoveEventHandler(Princess.Game.Events.GameEventType.LOADING_END, loadingEndEventID);
		}
		
		loadingdone = true;
	}
	
	void Update()
	{
		// This is polled each frame because GameConfig may be absent or not yet loaded; buildcheck
		// latches true once a loaded, non-production config is seen.
		if(buildcheck == false)
		{
			if(Princess.Utils.Service.Get<Princess.Game.Config.GameConfig>() != null)
			{
				if(Princess.Utils.Service.Get<Princess.Game.Config.GameConfig>().HasLoaded == true)
				{
					if(Princess.Game.Config.GameConfig.IsProductionEnvironment == true)
					{
						UnityEngine.Object.Destroy(this);
						return;
					}
					buildcheck = true;
				}
			}
		}
	}
	
	private bool UIVisible = false;
	private bool loadingdone = false;
	private bool buildcheck = false;
		
	void OnGUI()
	{
		// inreset starts true, so each OnGUI call checks the stored reset flag first; while that
		// flag reads "yes", the menu draws nothing.
		if(inreset == true)
		{
			CheckResetStatus();
			if(inreset == true)
			{
				return;
			}
		}
		
		if(buildcheck==false)
		{
			return;
		}
		
		if(UIVisible)
		{
			// The GUI is laid out on a 512x384 virtual canvas and scaled to the real screen; on a
			// 1024x768 screen everything is drawn at double size.
			Vector3 gui_scale = new Vector3(Screen.width/512.0f,Screen.height/384.0f,1.0f);
			
			Matrix4x4 svMat = GUI.matrix;
			GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, gui_scale);

			GUILayout.BeginArea(new Rect(50,0, 412,184),style);
			
			string try_setting = "default";
			if(PlayerPrefs.HasKey("ServerOverride") == true)
			{
				try_setting = PlayerPrefs.GetString("ServerOverride");
			}
			
			if(try_setting == "userip")
			{
				string useripset = PlayerPrefs.GetString("ServerOverrideUserIP");
				GUILayout.Label("Current Setting: " + try_setting +" ("+useripset+")");
			}
			else
			{
				GUILayout.Label("Current Setting: " + try_setting);
			}
			
			
			if(newsetting == "userip")
			{
				GUILayout.Label("New Setting: " + newsetting+" ("+user_ip_text+")");
			}
			else
			{
				GUILayout.Label("New Setting: " + newsetting);
			}
			
	        GUILayout.BeginHorizontal();

			if (GUILayout.Button("Dev"))
			{
				newsetting = "dev";
			}
	
			if (GUILayout.Button("QA"))
			{
				newsetting = "qa";
			}
	
			if (GUILayout.Button("QA2"))
			{
				newsetting = "qa2";
			}
	
			if (GUILayout.Button("Prod"))
			{
				newsetting = "prod";
			}
	
			if (GUILayout.Button("Stage"))
			{
				newsetting = "stage";
			}	
			
			if (GUILayout.Button("Default"))
			{
				newsetting = "default";
			}

	        GUILayout.EndHorizontal();

	        GUILayout.BeginHorizontal();
	        
	        //! "User Defined"
	        if (GUILayout.Button("User Defined Server:"))
			{
				newsetting = "userip";
			}
	
			user_ip_text = GUILayout.TextField(user_ip_text);

	        GUILayout.EndHorizontal();
			
			// CheckResetStatus reads the reset flag written here, and Save writes the values to
			// disk before the game reloads.
			if (GUILayout.Button("Reset to New Server"))
			{
				UIVisible = false;
				PlayerPrefs.SetString("ServerOverrideUserIP",user_ip_text);
				PlayerPrefs.SetString("ServerOverride",newsetting);
				PlayerPrefs.SetString("ServerOverrideReset","yes");
				PlayerPrefs.Save();

				Utilities.ReloadGame();
			}

			if (GUILayout.Button("Cancel"))
			{
				UIVisible = false;
			}
			
			GUILayout.EndArea();
			
			// Restoring the saved matrix keeps later GUI drawing from being scaled.
			GUI.matrix = svMat;
		}
		else
		{
			// The button that opens the panel is offered only until LOADING_END fires.
			if(loadingdone == false)
			{
				if (GUILayout.Button("Server Select"))
				{
					MakeVisible();
				}
			}
		}
	}
	
	bool inreset = true;
	void CheckResetStatus()
	{
		if(PlayerPrefs.HasKey("ServerOverrideReset") == false)
		{
			inreset = false;
			return;
		}
		
		if(PlayerPrefs.GetString("ServerOverrideReset") != "yes")
		{
			inreset = false;
			return;
		}
	}
	
	public void MakeVisible()
	{
		// The panel opens with the stored override preselected, or "default" when none is saved.
		newsetting = "default";
		if(PlayerPrefs.HasKey("ServerOverride") == true)
		{
			newsetting = PlayerPrefs.GetString("ServerOverride");
		}
		
		UIVisible = true;
	}
	
	Texture2D background;
	GUIStyle style;	
	string newsetting;
	string user_ip_text;
}
