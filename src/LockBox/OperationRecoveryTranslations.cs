/*
 * Provides the title and message of the interrupted-operation notice from a static table keyed by
 * language code. Supports reports whether a code has an entry, and Find returns one of the two
 * strings for a code and key, or null. The table is built once, when the type is first used, and
 * is never changed afterwards.
 */
namespace LockBox;

/// <summary>
/// Holds the interrupted-operation title and message per language, so they are available without
/// the main localization tables.
/// </summary>
public static class OperationRecoveryTranslations
{
    /// <summary>
    /// Find compares keys against these constants exactly and case-sensitively, so a caller must
    /// pass this exact spelling to get the title.
    /// </summary>
    private const string TitleKey = "InterruptedOperationTitle";
    /// <summary>
    /// The message counterpart of TitleKey; any key other than these two makes Find return null,
    /// even for a listed language.
    /// </summary>
    private const string MessageKey = "InterruptedOperationMessage";

    /// <summary>
    /// Lookup ignores case, so "EN" and "zh-cn" match. Region-tagged codes only match when listed
    /// exactly, such as zh-CN and zh-TW.
    /// </summary>
    public static bool Supports(string languageCode)
    {
        // The lookup calls Dictionary.ContainsKey, which throws ArgumentNullException for a null
        // code instead of returning false. Matching is ordinal and ignores case, so culture
        // settings do not affect it.
        return Values.ContainsKey(languageCode);
    }

    /// <summary>
    /// Returns the title or message for the language, or null for any other key or an unlisted
    /// language, so Localization falls back to its catalog.
    /// </summary>
    public static string? Find(string languageCode, string key)
    {
        // A null languageCode throws here as it does in Supports. An unlisted code returns null
        // before the key is looked at.
        if (!Values.TryGetValue(languageCode, out var value))
        {
            // Any region variant not listed falls through to here, e.g. "de-AT" returns null
            // although "de" is listed, so callers must reduce codes to the listed form themselves.
            return null;
        }

        // For example, Find("DE", "InterruptedOperationTitle") returns the German title,
        // Find("de", "InterruptedOperationMessage") returns the German body, and Find("de",
        // "Other") returns null. The case-insensitive match applies only to the language code, not
        // to the key.
        return key switch
        {
            TitleKey => value.Title,
            MessageKey => value.Message,
            _ => null
        };
    }

    /// <summary>
    /// Each entry pairs a short title with the message body. A new language needs both strings, and
    /// the key must be the same code that callers pass to Supports.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Title, string Message)> Values =
        new Dictionary<string, (string Title, string Message)>(
            StringComparer.OrdinalIgnoreCase)
        {
            // The entries use indexer syntax, so a repeated code, including one that differs only
            // in case, silently replaces the earlier entry instead of throwing at startup. Order
            // does not matter. Each code is a bare language code except the two Chinese entries,
            // which are separated by region. The application name appears inside every message, so
            // renaming it means editing each entry.
            ["en"] = ("Interrupted operation", "The previous operation was not completed because LockBox closed unexpectedly. Its incomplete results are being removed in the background. Please repeat the operation."),
            ["ru"] = ("Операция была прервана", "Предыдущая операция не была завершена из-за внезапного закрытия LockBox. Незавершённые результаты удаляются в фоновом режиме. Пожалуйста, повторите операцию."),
            ["uk"] = ("Операцію було перервано", "Попередню операцію не було завершено через раптове закриття LockBox. Незавершені результати видаляються у фоновому режимі. Будь ласка, повторіть операцію."),
            ["de"] = ("Vorgang unterbrochen", "Der vorherige Vorgang wurde nicht abgeschlossen, weil LockBox unerwartet beendet wurde. Unvollständige Ergebnisse werden im Hintergrund entfernt. Bitte wiederholen Sie den Vorgang."),
            ["fr"] = ("Opération interrompue", "L’opération précédente n’a pas été terminée, car LockBox s’est fermé de manière inattendue. Les résultats incomplets sont supprimés en arrière-plan. Veuillez recommencer l’opération."),
            ["es"] = ("Operación interrumpida", "La operación anterior no terminó porque LockBox se cerró inesperadamente. Los resultados incompletos se están eliminando en segundo plano. Repita la operación."),
            ["ar"] = ("تمت مقاطعة العملية", "لم تكتمل العملية السابقة لأن LockBox أُغلق بشكل غير متوقع. تتم إزالة النتائج غير المكتملة في الخلفية. يُرجى تكرار العملية."),
            ["bg"] = ("Операцията е прекъсната", "Предишната операция не беше завършена, защото LockBox се затвори неочаквано. Незавършените резултати се премахват във фонов режим. Повторете операцията."),
            ["ca"] = ("Operació interrompuda", "L’operació anterior no s’ha completat perquè LockBox s’ha tancat inesperadament. Els resultats incomplets s’estan eliminant en segon pla. Repetiu l’operació."),
            ["cs"] = ("Operace byla přerušena", "Předchozí operace nebyla dokončena, protože se LockBox neočekávaně ukončil. Neúplné výsledky se odstraňují na pozadí. Opakujte operaci."),
            ["da"] = ("Handlingen blev afbrudt", "Den forrige handling blev ikke fuldført, fordi LockBox lukkede uventet. Ufuldstændige resultater fjernes i baggrunden. Gentag handlingen."),
            ["el"] = ("Η λειτουργία διακόπηκε", "Η προηγούμενη λειτουργία δεν ολοκληρώθηκε επειδή το LockBox έκλεισε απροσδόκητα. Τα ημιτελή αποτελέσματα αφαιρούνται στο παρασκήνιο. Επαναλάβετε τη λειτουργία."),
            ["et"] = ("Toiming katkestati", "Eelmine toiming ei lõppenud, sest LockBox sulgus ootamatult. Lõpetamata tulemusi eemaldatakse taustal. Korrake toimingut."),
            ["eu"] = ("Eragiketa eten da", "Aurreko eragiketa ez da amaitu LockBox ustekabean itxi delako. Osatu gabeko emaitzak atzeko planoan ezabatzen ari dira. Errepikatu eragiketa."),
            ["fi"] = ("Toiminto keskeytyi", "Edellinen toiminto ei valmistunut, koska LockBox sulkeutui odottamatta. Keskeneräisiä tuloksia poistetaan taustalla. Toista toiminto."),
            ["gl"] = ("Operación interrompida", "A operación anterior non se completou porque LockBox se pechou inesperadamente. Os resultados incompletos estanse eliminando en segundo plano. Repita a operación."),
            ["he"] = ("הפעולה הופסקה", "הפעולה הקודמת לא הושלמה כי LockBox נסגר באופן בלתי צפוי. התוצאות החלקיות נמחקות ברקע. יש לחזור על הפעולה."),
            ["hi"] = ("कार्रवाई बाधित हुई", "पिछली कार्रवाई पूरी नहीं हुई क्योंकि LockBox अचानक बंद हो गया था। अधूरे परिणाम पृष्ठभूमि में हटाए जा रहे हैं। कृपया कार्रवाई दोबारा करें।"),
            ["hr"] = ("Postupak je prekinut", "Prethodni postupak nije dovršen jer se LockBox neočekivano zatvorio. Nepotpuni rezultati uklanjaju se u pozadini. Ponovite postupak."),
            ["hu"] = ("A művelet megszakadt", "Az előző művelet nem fejeződött be, mert a LockBox váratlanul bezárult. A hiányos eredmények eltávolítása a háttérben történik. Ismételje meg a műveletet."),
            ["id"] = ("Operasi terputus", "Operasi sebelumnya tidak selesai karena LockBox tertutup secara tidak terduga. Hasil yang tidak lengkap sedang dihapus di latar belakang. Silakan ulangi operasinya."),
            ["it"] = ("Operazione interrotta", "L’operazione precedente non è stata completata perché LockBox si è chiuso in modo imprevisto. I risultati incompleti vengono rimossi in background. Ripetere l’operazione."),
            ["ja"] = ("操作が中断されました", "LockBox が予期せず終了したため、前回の操作は完了しませんでした。不完全な結果をバックグラウンドで削除しています。操作をやり直してください。"),
            ["kk"] = ("Операция үзілді", "LockBox күтпеген жерден жабылғандықтан алдыңғы операция аяқталмады. Аяқталмаған нәтижелер фондық режимде жойылуда. Операцияны қайталаңыз."),
            ["ko"] = ("작업이 중단됨", "LockBox가 예기치 않게 종료되어 이전 작업이 완료되지 않았습니다. 불완전한 결과를 백그라운드에서 삭제하고 있습니다. 작업을 다시 실행하세요."),
            ["lt"] = ("Operacija nutraukta", "Ankstesnė operacija nebuvo baigta, nes „LockBox“ netikėtai užsidarė. Neužbaigti rezultatai šalinami fone. Pakartokite operaciją."),
            ["lv"] = ("Darbība tika pārtraukta", "Iepriekšējā darbība netika pabeigta, jo LockBox negaidīti aizvērās. Nepabeigtie rezultāti tiek dzēsti fonā. Atkārtojiet darbību."),
            ["nb"] = ("Operasjonen ble avbrutt", "Den forrige operasjonen ble ikke fullført fordi LockBox ble lukket uventet. Ufullstendige resultater fjernes i bakgrunnen. Gjenta operasjonen."),
            ["nl"] = ("Bewerking onderbroken", "De vorige bewerking is niet voltooid omdat LockBox onverwacht werd afgesloten. Onvolledige resultaten worden op de achtergrond verwijderd. Herhaal de bewerking."),
            ["pl"] = ("Operacja została przerwana", "Poprzednia operacja nie została ukończona, ponieważ LockBox nieoczekiwanie się zamknął. Niepełne wyniki są usuwane w tle. Powtórz operację."),
            ["pt"] = ("Operação interrompida", "A operação anterior não foi concluída porque o LockBox fechou inesperadamente. Os resultados incompletos estão a ser removidos em segundo plano. Repita a operação."),
            ["ro"] = ("Operațiune întreruptă", "Operațiunea anterioară nu s-a finalizat deoarece LockBox s-a închis neașteptat. Rezultatele incomplete sunt eliminate în fundal. Repetați operațiunea."),
            ["sk"] = ("Operácia bola prerušená", "Predchádzajúca operácia nebola dokončená, pretože sa LockBox neočakávane zatvoril. Neúplné výsledky sa odstraňujú na pozadí. Zopakujte operáciu."),
            ["sl"] = ("Postopek je bil prekinjen", "Prejšnji postopek ni bil dokončan, ker se je LockBox nepričakovano zaprl. Nedokončani rezultati se odstranjujejo v ozadju. Ponovite postopek."),
            ["sr"] = ("Операција је прекинута", "Претходна операција није завршена јер се LockBox неочекивано затворио. Непотпуни резултати се уклањају у позадини. Поновите операцију."),
            ["sv"] = ("Åtgärden avbröts", "Den föregående åtgärden slutfördes inte eftersom LockBox stängdes oväntat. Ofullständiga resultat tas bort i bakgrunden. Upprepa åtgärden."),
            ["th"] = ("การดำเนินการถูกขัดจังหวะ", "การดำเนินการก่อนหน้าไม่เสร็จสมบูรณ์เนื่องจาก LockBox ปิดโดยไม่คาดคิด ระบบกำลังลบผลลัพธ์ที่ไม่สมบูรณ์ในเบื้องหลัง โปรดดำเนินการอีกครั้ง"),
            ["tr"] = ("İşlem kesintiye uğradı", "LockBox beklenmedik şekilde kapandığı için önceki işlem tamamlanmadı. Eksik sonuçlar arka planda kaldırılıyor. Lütfen işlemi tekrarlayın."),
            ["vi"] = ("Thao tác bị gián đoạn", "Thao tác trước chưa hoàn tất vì LockBox đóng đột ngột. Các kết quả chưa hoàn chỉnh đang được xóa trong nền. Vui lòng thực hiện lại thao tác."),
            ["zh-CN"] = ("操作已中断", "由于 LockBox 意外关闭，上一次操作未完成。系统正在后台删除不完整的结果。请重新执行该操作。"),
            ["zh-TW"] = ("作業已中斷", "由於 LockBox 意外關閉，上一次作業未完成。系統正在背景刪除不完整的結果。請重新執行該作業。")
        };
}
