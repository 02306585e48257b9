/*
 * A UI screen where the user pans, pinch-zooms and rotates a picture behind a fixed crop frame,
 * then captures that framed part of the screen as a new texture. CropImageClicked only sets a
 * flag; OnGUI does the screen capture and resizes the result to Width by Height. Update then sees
 * CroppedImage, pops the screen and raises OnImageCropped. Update also turns the ScrollRect off
 * while two fingers pinch so dragging and zooming do not fight.
 */
using System;
using System.Collections;
using Parse;
using UnityEngine;
using UnityEngine.UI;

public class ImageCropper : UIState
{
		public event EventHandler OnImageCropped;

		public RawImage ImageUI;
		public RectTransform CropArea;
		public ScrollRect ScrollControl;

		public Texture2D CroppedImage { get; set; }

		/// <summary>
		/// Set by the crop button and cleared by Update once the capture is done.
		/// </summary>
		private bool m_cropImage;
		private Vector3 m_startScale = Vector3.one;
		private bool m_zoomActive;
		/// <summary>
		/// Finger distance in pixels when the current pinch began; zoom is measured from it.
		/// </summary>
		private float m_zeroDistance;

		public int Width = 600;
		public int Height = 800;

		private float m_rotation;

		protected override void OnUnsupressed()
		{
				base.OnUnsupressed();
				ImageUI.SetNativeSize();
				StartCoroutine(AdjustScrollBase());
		}

		private IEnumerator AdjustScrollBase()
		{
				// The short wait lets layout settle after SetNativeSize before the image's rect is
				// read.
				yield return new WaitForSeconds(0.2f);

				var rt = ImageUI.transform.parent as RectTransform;
				// Makes the scroll content 3.5 times the image size, leaving room to pan any part
				// of the image under the crop frame.
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ImageUI.rectTransform.rect.width * 3.5f);
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ImageUI.rectTransform.rect.height * 3.5f);
		}
	
		public void SetImage(Texture2D img)
		{
				ImageUI.texture = img;
				ImageUI.SetNativeSize();
		}

		public void RotateLeft()
		{
				// Rotation accumulates, so four left turns give 360 degrees, which looks the same
				// as no turn.
				m_rotation += 90.0f;
				ImageUI.transform.rotation = Quaternion.AngleAxis(m_rotation, new Vector3(0, 0, 1));
		}

		public void RotateRight()
		{
				m_rotation -= 90.0f;
				ImageUI.transform.rotation = Quaternion.AngleAxis(m_rotation, new Vector3(0, 0, 1)); ;
		}

		public void CropImageClicked()
		{
				m_cropImage = true;
		}

		public void CancelClicked()
		{
				Manager.Pop();
		}
	
		private void OnGUI()
		{
				if (!m_cropImage || CroppedImage != null) // OnGUI runs more than once a frame: crop once
				{
						return;
				}

				IsLoading = true;

				Canvas canvas = GetComponent<Canvas>();
				if (canvas == null)
				{
						Debug.LogError("NO CANVAS FOUND!");
						return;
				}

				// The crop frame is in canvas units; the scale factor turns it into screen pixels,
				// so a 300 by 400 frame at scale 2 reads 600 by 800 pixels.
				int xm = (int)(CropArea.rect.width * canvas.scaleFactor);
				int ym = (int)(CropArea.rect.height * canvas.scaleFactor);
		
				var texture = new Texture2D(xm, ym, TextureFormat.ARGB32, false);

				var cx = Screen.width / 2;
				var cy = Screen.height / 2;

				// The frame is assumed centred on screen: on a 1080 by 1920 screen that 600 by 800
				// rect starts at x 240 and y 560, counted from the bottom-left.
				var ox = cx - xm / 2;
				var oy = cy - ym / 2;

				var pRect = new Rect(ox, oy, xm, ym);

				// ReadPixels copies from the screen being drawn, so the captured pixels are
				// whatever is rendered inside the frame.
				texture.ReadPixels(pRect, 0, 0);
				texture.Apply();
		
				TextureScale.Bilinear(texture, Width, Height);
		
				CroppedImage = texture;
		}

		void Update()
		{
				if (Input.touchCount >= 2)
				{
						if (m_zoomActive)
						{
				
								var t1 = Input.GetTouch(0).position;
								var t2 = Input.GetTouch(1).position;
				
								var distance = Vector2.Distance(t1, t2);
				
								// Zoom grows by 0.0025 per pixel of added finger spread: going
								// from 200 to 600 pixels adds 1.0 to each axis, taking scale 1 to
								// 2.
								distance -= m_zeroDistance;
				
								distance = distance * 0.0025f;
				
								var toScale = m_startScale + new Vector3(distance, distance, distance);

								// Each axis is held to at least 0.25, and the vector length to 5,
								// which caps an even scale at about 2.89 per axis.
								toScale = Vector3.Max(Vector3.one * 0.25f, toScale);
								toScale = Vector3.ClampMagnitude(toScale, 5.0f);
				
								ImageUI.transform.localScale = toScale;
						}
						else
						{
								// The first frame with two touches only records the baseline
								// distance and scale, so the image does not jump.
								m_zoomActive = true;
								ScrollControl.enabled = false;
					
								var t1 = Input.GetTouch(0).position;
								var t2 = Input.GetTouch(1).position;
					
								m_zeroDistance = Vector2.Distance(t1, t2);
								m_startScale = ImageUI.transform.localScale;
						}

				}
				else if (Input.touchCount != 1 || !m_zoomActive)
				{
						// With one finger left after a pinch the zoom state stays on and scrolling
						// stays off, so the leftover finger does not drag the image; both reset
						// once no finger or a fresh single touch is down.
						m_zoomActive = false;
						ScrollControl.enabled = true;
				}

				if ((m_cropImage) && (CroppedImage != null))
				{
						IsLoading = false;
						m_cropImage = false;
						Manager.Pop();

						if (OnImageCropped != null)
						{
								OnImageCropped(this, EventArgs.Empty);
						}
				}
		}
}
