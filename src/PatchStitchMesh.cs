/*
 * Builds a trail mesh that follows a transform, with three vertices per sample (right, up and
 * left). Update stores the follow point in a 128-slot ring buffer whenever it has moved at least
 * MinVertDistance. UpdateMesh then rebuilds the mesh from the newest live sample backward, with
 * width, alpha and colour set by each sample's age and height. Samples are kept in the mesh
 * filter's local space, so GetPosition converts them back to world space for callers such as
 * PatchStitch. Start must run before Update or GetPosition, because it allocates the buffers and
 * adds the first sample.
 */
using UnityEngine;

public class PatchStitchMesh : MonoBehaviour
{

	/// <summary>
	/// Ring buffer size. The trail never holds more samples than this, whatever pointDuration is.
	/// </summary>
	const int NUM_POINTS = 128;

	Transform cachedTransform;

	#region FOLLOW OBJECT / INITIALIZE

	Transform _followPoint;
	Mesh mesh;
	
	/// <summary>
	/// Only writable from outside. PatchStitch assigns it in its Start.
	/// </summary>
	public Transform followPoint
	{
		private get { return _followPoint; }
		set { _followPoint = value; }
	}

	public MeshFilter meshFilter;

	// Three vertices per point: right, up and left.
	Vector3[] m_Vertices;	
	Vector2[] m_UVs;
	Color[] m_Colors;

	/// <summary>
	/// Sized above the most indices UpdateMesh writes, which is (NUM_POINTS-2)*12. Entries that are
	/// not written stay zero and form degenerate triangles.
	/// </summary>
	int[] m_Triangles;

	void Start()
	{
		cachedTransform = meshFilter.transform;

		mesh = new Mesh();
		meshFilter.mesh = mesh;

		// create points data
		positions = new PositionData[NUM_POINTS];
		for(int i=0; i<positions.Length; ++i)
		{
			positions[i] = new PositionData();
		}

		// Each point has 3 vertices (right, up and left)
		m_Vertices = new Vector3[NUM_POINTS*3];
		m_UVs = new Vector2[m_Vertices.Length];
		m_Colors = new Color[m_Vertices.Length];
		
		// Each point pair is two quads 
		// Each quad has 2 triangles 
		// Each triangle has 3 vertices
		m_Triangles = new int[(m_Vertices.Length-1)*2*3*2];

		Clear();
	}

	/// <summary>
	/// Updated only when a sample is added. Small moves therefore add up until their total distance
	/// from the last sample reaches MinVertDistance.
	/// </summary>
	Vector3 lastWorldPostion = Vector3.zero;
	public float MinVertDistance = 0.1f;
	/// <summary>
	/// A large enough move advances baseUV by distance×uvFactor, so the texture coordinate grows
	/// with distance travelled. Otherwise the mesh is rebuilt only while the newest sample is still
	/// live, which lets width and alpha keep changing with age.
	/// </summary>
	void Update()
	{
		// Get Pos

		Vector3 delta = followPoint.position - lastWorldPostion;

		float moveMagn = delta.magnitude;
		if(moveMagn >= MinVertDistance)
		{
			baseUV += moveMagn * uvFactor;
			AddPoint();
		}
		else
		{
			if(Time.time - positions[positionIndex].timeAdded <= pointDuration)
			{
				UpdateMesh();
			}
		}

	}		

	public Vector3 GetPosition(float interp)
	{
		// Steps back from the newest sample by a fraction of the live count. With 10 live samples
		// and interp 0.5, it reads the sample 5 slots behind positionIndex.
		int index = Mathf.FloorToInt(positionCount*interp);
		int positionsIndex = ClampIndex(positionIndex - index);
		Vector3 localPosition = positions[positionsIndex].position;
		return cachedTransform.TransformPoint(localPosition);
	}

	int ClampIndex(int index)
	{
		// Only negative indices are wrapped, because callers pass positionIndex minus a step below
		// NUM_POINTS. For example, -2 becomes ((-2 % 128) + 128) % 128 = 126.
		index = (index < 0) ? ((index % NUM_POINTS) + NUM_POINTS) % NUM_POINTS : index;
		return index;
	}

	#endregion

	#region POSITION DATA


	class PositionData
	{
		public Vector3 position;
		public float uv;
		public float timeAdded;

		public PositionData()
		{
			// Start slots far in the past, so unused slots read as expired instead of as live
			// samples at the origin.
			timeAdded = -100;
		}

		public void SetPosition(Vector3 position, float uv, float time)
		{
			this.position = position;
			this.uv = uv;
			this.timeAdded = time;
		}
	}

	PositionData[] positions;
	int positionIndex = 0;
	int positionCount = 0;

	#endregion

	#region MESH CONSTRUCTION

	/// <summary>
	/// Multiplied into each local sample position. The default clears the local x component.
	/// </summary>
	public Vector3 positionMask = new Vector3(0,1,1);

	float baseUV = 0;

	[Range(0,10)]
	public float minWidth = 0;
	public float maxWidth = 1;
	public float overrideScale = 1;
	public AnimationCurve widthCurve;

	[Range(0,1)]
	public float minAlpha = 0;
	public float maxAlpha = 1;
	public AnimationCurve alphaCurve;

	public Gradient VerticalPosColorGradient;
	public Vector2 VerticalPosRange = new Vector2(-1,1);

	public Vector3 animationDirection = Vector3.right;

	public float pointDuration = 1;

	public float uvFactor = 1;

	/// <summary>
	/// Resets the UV distance and the triangle list, then seeds the buffer with the follow point's
	/// current position.
	/// </summary>
	void Clear()
	{
		baseUV = 0;

		for(int i = 0; i < m_Triangles.Length; i++)
		{
			m_Triangles[i] = 0;
		}

		AddPoint();
	}

	void AddPoint()
	{
		if(followPoint)
		{
			Vector3 position = followPoint.position;
			lastWorldPostion = position;

			position = cachedTransform.InverseTransformPoint(position);
			position = Vector3.Scale(position, positionMask);

			// The index advances before the write, so positionIndex always names the newest
			// sample.
			positionIndex = (positionIndex+1) % NUM_POINTS;
			positions[positionIndex].SetPosition(position, baseUV, Time.time);

			UpdateMesh();
		}
	}

	void UpdateMesh()
	{
		mesh.Clear();

		float time = Time.time;

		positionCount = 0;

		// Counts only the unbroken run of live samples going back from the newest. The first
		// expired slot ends the count, even if older slots would still pass.
		for(int i=0; i<NUM_POINTS; ++i)
		{
			int index = ClampIndex(positionIndex - i);

			if(time - positions[index].timeAdded <= pointDuration)
			{
				positionCount++;
			}
			else
				break;
		}

		// With one live sample or none, the mesh stays empty after the Clear above.
		if(positionCount <= 1)
			return;

		// Zeroing removes indices left from a longer trail on an earlier rebuild, since the loop
		// below only writes as many as the current count needs.
		for(int j = 0; j < m_Triangles.Length; j++)
		{
			m_Triangles[j] = 0;
		}

		Vector3 worldUp = cachedTransform.InverseTransformDirection(Vector3.up);
		Vector3 localAnimDirection = cachedTransform.InverseTransformDirection(animationDirection);

		
		Vector3 lastPos = positions[positionIndex].position;

		// Ring i is built around sample i, for i from 1 to positionCount-2, and ring 0 around the
		// newest sample. The oldest live sample only takes part in the count.
		for(int i=1; i<positionCount-1; ++i)
		{
			

			int index = ClampIndex(positionIndex - i);
			Vector3 nextPos = positions[index].position;
			Vector3 diff = nextPos - lastPos;
			// Points from the newer sample toward the older one, so right and up are measured
			// across the trail against the local up direction.
			Vector3 fwd = diff.normalized;

			Vector3 right = Vector3.Cross(fwd, worldUp).normalized;
			Vector3 up = Vector3.Cross(right, fwd).normalized;

			float lifetime = time - positions[index].timeAdded;
			float timeInterp = lifetime / pointDuration;

			float factor = timeInterp;
			if(widthCurve.length > 0)
				factor = widthCurve.Evaluate(timeInterp);

			// Width grows with age. With pointDuration 1, an age of 0.5, no curve, minWidth 0 and
			// maxWidth 1, the width is 0.5 before the direction check and overrideScale apply.
			float thisWidth = minWidth + factor * (maxWidth-minWidth);

			// Fade-in when traveling behind / off patch
			float dot = Vector3.Dot(fwd, localAnimDirection);
			// Segments whose backward direction runs against animationDirection collapse to zero
			// width.
			if(dot < 0)
				thisWidth = 0;

			// Scale
			thisWidth *= overrideScale;


			Vector3 wOffset = right * thisWidth;
			Vector3 hOffset = up * thisWidth;

			float uv = positions[index].uv;

			// First
			if(i == 1)
			{
				// Ring 0 takes the first segment's width and the gradient colour at the newest
				// sample, but its alpha is not overridden by the alpha curve.
				m_Vertices[0] = lastPos + wOffset;
				m_Vertices[1] = lastPos + hOffset;
				m_Vertices[2] = lastPos - wOffset;

				m_UVs[0] = new Vector2(uv, 0);
				m_UVs[1] = new Vector2(uv, 0.5f);
				m_UVs[2] = new Vector2(uv, 1);

				Color c = VerticalPosColorGradient.Evaluate(Mathf.InverseLerp(VerticalPosRange[0], VerticalPosRange[1], lastPos.y) );
				m_Colors[0] = c;
				m_Colors[1] = c;
				m_Colors[2] = c;
			}

			m_Vertices[i*3 + 0] = nextPos + wOffset;
			m_Vertices[i*3 + 1] = nextPos + hOffset;
			m_Vertices[i*3 + 2] = nextPos - wOffset;

			m_UVs[i*3 + 0] = new Vector2(uv, 0);
			m_UVs[i*3 + 1] = new Vector2(uv, 0.5f);
			m_UVs[i*3 + 2] = new Vector2(uv, 1);
			
			Color cp = VerticalPosColorGradient.Evaluate(Mathf.InverseLerp(VerticalPosRange[0], VerticalPosRange[1], nextPos.y) );
			float alphaF = timeInterp;
			if(alphaCurve.length > 0)
				alphaF = alphaCurve.Evaluate(timeInterp);
			// The alpha replaces the gradient's own alpha. For example, alphaF 0.5 with minAlpha 0
			// and maxAlpha 1 gives 0.5.
			cp.a = Mathf.Lerp(minAlpha, maxAlpha, alphaF);
			m_Colors[i*3 + 0] = cp;
			m_Colors[i*3 + 1] = cp;
			m_Colors[i*3 + 2] = cp;


			// Connect current to last.
			m_Triangles[(i-1)*12 + 0] = (i-1)*3 + 0;
			// Each segment writes four triangles (12 indices starting at (i-1)*12) spanning the
			// right-to-up and up-to-left faces between ring i-1 and ring i. For example, i=1 uses
			// vertices 0 to 5.
			m_Triangles[(i-1)*12 + 1] = 	i*3 + 0;
			m_Triangles[(i-1)*12 + 2] = (i-1)*3 + 1;

			m_Triangles[(i-1)*12 + 3] = (i-1)*3 + 1;
			m_Triangles[(i-1)*12 + 4] = 	 i*3 + 0;
			m_Triangles[(i-1)*12 + 5] = 	 i*3 + 1;

			m_Triangles[(i-1)*12 + 6] = (i-1)*3 + 1;
			m_Triangles[(i-1)*12 + 7] = 	 i*3 + 1;
			m_Triangles[(i-1)*12 + 8] = (i-1)*3 + 2;

			m_Triangles[(i-1)*12 + 9] = 	(i-1)*3 + 2;
			m_Triangles[(i-1)*12 + 10] = i*3 + 1;
			m_Triangles[(i-1)*12 + 11] = i*3 + 2;


			lastPos = nextPos;
		}

		// The full fixed-size arrays are assigned. Vertices past the last ring keep values from
		// earlier rebuilds, but no triangle refers to them.
		mesh.vertices = m_Vertices;
		mesh.uv = m_UVs;
		mesh.colors = m_Colors;
		mesh.triangles = m_Triangles;

		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
	}


	#endregion

}
