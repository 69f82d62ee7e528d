using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The contact tab: LauncherUI fills the five contact texts, the send button posts the message.
/// </summary>
public class TabContent_Form : MonoBehaviour
{
    [Header("Contact")]
    public TextMeshProUGUI text_ContactName;
    public TextMeshProUGUI text_ContactPhoneNumber;
    public TextMeshProUGUI text_ContactEmail_1;
    public TextMeshProUGUI text_ContactEmail_2;
    public TextMeshProUGUI text_ContactWebsite;

    [Header("Message")]
    [SerializeField] private TMP_InputField input_Name;
    [SerializeField] private TMP_InputField input_Email;
    [SerializeField] private TMP_InputField input_Title;
    [SerializeField] private TMP_InputField input_Message;
    [SerializeField] private Button button_Send;

    private void Awake()
    {
        button_Send.onClick.AddListener(OnClickSend);
    }

    /// <summary>
    /// The form is a prefab clone and can't hold a scene reference, so the language comes from
    /// the scene's LauncherUI found here.
    /// </summary>
    public void OnClickSend()
    {
        LauncherUI launcherUI = FindObjectOfType<LauncherUI>();
        Rallevio.Backend.SendEmailToContact(input_Name.text, input_Email.text, input_Title.text, input_Message.text, launcherUI.GetLanguageValue())
            .Then(response =>
            {
                input_Name.text = string.Empty;
                input_Email.text = string.Empty;
                input_Title.text = string.Empty;
                input_Message.text = string.Empty;
                Debug.Log("Message sent to contact");
            })
            .Catch(ex =>
            {
                Debug.LogError("Error on sending message to contact: " + ex.Message);
            });
    }
}
