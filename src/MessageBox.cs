/*
 * Popup panel with up to two actions. Show activates the panel, sets the text and picks a button
 * layout from the labels. The pointer-up handlers hide the panel and then call a delegate only if
 * one was registered for that side.
 */
using UnityEngine;
using UnityEngine.UI;

public class MessageBox : MonoBehaviour {

	public Text messageToShow;

	public Button rightButton;
	public Button leftButton;
	public Button centerButton;
	public Image background;

	/// <summary>
	/// Each delegate is called only once its flag has been set by the matching setter.
	/// </summary>
	protected callbackFncs rightBtnCallback = null;
	protected callbackFncs leftBtnCallback = null;

	private bool callLeftCallback = false;
	private bool callRightCallback = false;

    public delegate void callbackFncs();
    
    /// <summary>
    /// Layout depends on empty labels. Both empty shows no button. Exactly one empty shows only the
    /// centre button, labelled with the other text; for example, Show(msg, "", "OK") shows a centre
    /// OK. Both set shows left and right. Only "" counts as empty, so a null label counts as set.
    /// </summary>
    public void Show(string message, string leftBtnText, string rightBtnText)
    {
        
        gameObject.SetActive(true);

        messageToShow.text = message;

        if (rightBtnText == "" && leftBtnText == "")
        {
        	rightButton.gameObject.SetActive(false);
			leftButton.gameObject.SetActive(false);
        	centerButton.gameObject.SetActive(false);
        }
        else if(rightBtnText == "" || leftBtnText == "")
        {
        	rightButton.gameObject.SetActive(false);
			leftButton.gameObject.SetActive(false);
			centerButton.gameObject.SetActive(true);

			if(rightBtnText != "")
			{
				centerButton.GetComponentInChildren<Text>().text = rightBtnText;
			}
			else
			{
				centerButton.GetComponentInChildren<Text>().text = leftBtnText;
			}
        }else
        {
        	rightButton.gameObject.SetActive(true);
			leftButton.gameObject.SetActive(true);
        	centerButton.gameObject.SetActive(false);

        	rightButton.GetComponentInChildren<Text>().text = rightBtnText;
        	leftButton.GetComponentInChildren<Text>().text = leftBtnText;
        }
    }
    
    public void RightButtonOnPointerUp()
    {
        // Hides before calling back, so a callback that calls Show leaves the box open.
        Hide();
        if(callRightCallback == true)
        {
            if(rightBtnCallback != null )
            {
                rightBtnCallback();
            }
        }
    }

    public void LeftButtonOnPointerUp()
    {
        Hide();
        if(callLeftCallback == true)
        {
            if(leftBtnCallback != null )
            {
                leftBtnCallback();
            }
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void setRightBtnDelegate(callbackFncs callback)
    {
        // The flag stays set after this call. Registering null later keeps the flag set, but the
        // null check then skips the call.
        rightBtnCallback = callback;
        callRightCallback = true;
    }

	public void setLeftBtnDelegate(callbackFncs callback)
    {
        leftBtnCallback = callback;
        callLeftCallback = true;
    }
}
