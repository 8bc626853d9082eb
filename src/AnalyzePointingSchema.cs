using System;

[Serializable]
public class AnalyzePointingSchema
{
	/// <summary>
	/// Ten points laid out symmetrically about x = 0 and replaced wholesale on each Init call.
	/// </summary>
	public UnityEngine.Vector2[] points; 

	public AnalyzePointingSchema()
	{
		// Session.systemConfig must be set before construction, since Init reads it here.
		this.Init ();
	}

	public void Init()
	{
		// A 4:3 camera shifts every point up by 200, so (0, 200) becomes (0, 400); x values stay
		// the same.
		int ratioOffset = (Session.systemConfig.isCameraAspectRatio4Over3)? 200 : 0; 

		points = new UnityEngine.Vector2[]{
			new UnityEngine.Vector2 (0, 200 + ratioOffset),
			new UnityEngine.Vector2 (-40, 150 + ratioOffset),
			new UnityEngine.Vector2 (40, 150 + ratioOffset),
			new UnityEngine.Vector2 (0, 100 + ratioOffset),
			new UnityEngine.Vector2 (-100, 50 + ratioOffset),
			new UnityEngine.Vector2 (100, 50 + ratioOffset),
			new UnityEngine.Vector2 (-70, -250 + ratioOffset),
			new UnityEngine.Vector2 (70, -250 + ratioOffset),
			new UnityEngine.Vector2 (-100, -600 + ratioOffset),
			new UnityEngine.Vector2 (100, -600 + ratioOffset)
		};
	} 
}
