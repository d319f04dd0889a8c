/*
 * Supplies the shared colour theme and the interface text. Appearance loads a XAML resource
 * dictionary embedded in the assembly once and merges it into any view handed to Apply. Words
 * picks one pipe-separated string by the current UI language, falling back to English, splits it
 * on first use, and Get returns a piece by position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Telrilio.Helper {
/// <summary>
/// colors is loaded once by the static initializer, and every view passed to Apply receives that
/// same dictionary instance.
/// </summary>
static class Appearance {
    static readonly ResourceDictionary colors=Read<ResourceDictionary>("PetTheme");
    /// <summary>
    /// The name must exactly match an embedded manifest resource name; the loaded XAML is cast to
    /// T.
    /// </summary>
    internal static T Read<T>(string name){ using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) return (T)System.Windows.Markup.XamlReader.Load(stream); }
    internal static void Apply(FrameworkElement view){ view.Resources.MergedDictionaries.Add(colors); }
}
static class Words {
    /// <summary>
    /// Keys are two-letter ISO language codes. The position of a piece inside a value is the index
    /// callers pass to Get, so every translation must keep the same order; in "en", index 0 is the
    /// window title and index 9 is the close-pet label.
    /// </summary>
    static readonly Dictionary<string,string> Copy=new Dictionary<string,string>{
    { "en","Desktop pets|Drop a Telrilio.org character ZIP here, or open a saved character.|Import ZIP…|Open on desktop|Opening character…|Could not open this character. Try again or choose a character ZIP from Telrilio.org.|My characters|Walk|Rest|Close pet" },
    { "zh","桌宠助手|把从 Telrilio.org 下载的角色 ZIP 拖到这里，或打开已保存的角色。|导入 ZIP…|放到桌面|正在打开角色…|角色未能打开。请重试，或选择从 Telrilio.org 下载的角色 ZIP。|我的角色|走动|休息|关闭角色" },
    { "es","Mascotas de escritorio|Arrastra aquí un ZIP de Telrilio.org o abre un personaje guardado.|Importar ZIP…|Abrir en el escritorio|Abriendo personaje…|No se pudo abrir. Vuelve a intentarlo o elige un ZIP de Telrilio.org.|Mis personajes|Caminar|Descansar|Cerrar mascota" },
    { "ru","Питомцы для рабочего стола|Перетащите сюда ZIP с Telrilio.org или откройте сохранённого персонажа.|Импорт ZIP…|На рабочий стол|Открываем персонажа…|Не удалось открыть персонажа. Попробуйте ещё раз или выберите ZIP с Telrilio.org.|Мои персонажи|Гулять|Отдыхать|Закрыть питомца" },
    { "ja","デスクトップペット|Telrilio.org のキャラクター ZIP をここにドロップするか、保存済みのキャラクターを開いてください。|ZIP を読み込む…|デスクトップに表示|読み込み中…|開けませんでした。もう一度試すか、Telrilio.org の ZIP を選んでください。|マイキャラクター|歩く|休む|閉じる" },
    { "ko","데스크톱 펫|Telrilio.org에서 받은 ZIP을 여기에 놓거나 저장된 캐릭터를 여세요.|ZIP 가져오기…|바탕 화면에 표시|여는 중…|열 수 없습니다. 다시 시도하거나 Telrilio.org의 ZIP을 선택하세요.|내 캐릭터|걷기|쉬기|닫기" },
    { "hi","डेस्कटॉप पेट|Telrilio.org की कैरेक्टर ZIP यहाँ छोड़ें या सहेजा हुआ कैरेक्टर खोलें।|ZIP चुनें…|डेस्कटॉप पर खोलें|कैरेक्टर खुल रहा है…|कैरेक्टर नहीं खुला। फिर कोशिश करें या Telrilio.org की ZIP चुनें।|मेरे कैरेक्टर|चलें|आराम करें|बंद करें" },
    { "id","Peliharaan desktop|Tarik ZIP karakter Telrilio.org ke sini atau buka karakter tersimpan.|Impor ZIP…|Buka di desktop|Membuka karakter…|Karakter gagal dibuka. Coba lagi atau pilih ZIP dari Telrilio.org.|Karakter saya|Jalan|Istirahat|Tutup" },
    { "pt","Pets de desktop|Arraste um ZIP de personagem do Telrilio.org até aqui ou abra um personagem salvo.|Importar ZIP…|Abrir na área de trabalho|Abrindo personagem…|Não foi possível abrir. Tente novamente ou escolha um ZIP do Telrilio.org.|Meus personagens|Andar|Descansar|Fechar pet" },
    { "de","Desktop-Haustiere|Ziehe eine Figuren-ZIP von Telrilio.org hierher oder öffne eine gespeicherte Figur.|ZIP importieren…|Auf dem Desktop öffnen|Figur wird geöffnet…|Die Figur lässt sich nicht öffnen. Versuche es erneut oder wähle eine ZIP von Telrilio.org.|Meine Figuren|Laufen|Ruhen|Figur schließen" },
    { "vi","Thú cưng trên màn hình|Kéo tệp ZIP nhân vật từ Telrilio.org vào đây hoặc mở nhân vật đã lưu.|Nhập ZIP…|Mở trên màn hình|Đang mở nhân vật…|Không mở được nhân vật. Hãy thử lại hoặc chọn tệp ZIP từ Telrilio.org.|Nhân vật của tôi|Đi bộ|Nghỉ|Đóng thú cưng" }
    };
    /// <summary>
    /// Filled on the first Get and never refreshed, so a later change of UI culture has no effect.
    /// </summary>
    static string[] Strings;
    internal static string Get(int index){
        // "zh-TW" resolves to "zh"; "fr-FR" gives "fr", which has no entry, so English is used. An
        // index past the split pieces throws.
        if(Strings==null){ string value; if(!Copy.TryGetValue(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,out value)) value=Copy["en"]; Strings=value.Split(new[]{'|'}); }
        return Strings[index];
    }
}
}
